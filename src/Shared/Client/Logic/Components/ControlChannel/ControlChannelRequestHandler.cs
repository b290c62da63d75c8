/*
 * Holds the outcome of one asynchronous control channel request for a caller that polls it.
 * ControlChannelClient passes the delegate from CreateRequest to its task continuation, which
 * calls CollectResult on a pool thread. The caller checks ResultCollected and then takes the
 * outcome with GetResult. A lock guards the stored result across these threads.
 */
using System;
using System.Threading;

using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Communication;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly Object _requestLock = new Object();
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);
        private readonly string _debugName;

        private AsyncRequestResult<bool> _result;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return CollectResult;
        }

        private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Debug.Log.Trace(LogExtensions.CreateCallerLog(_debugName, $"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));

                // A false result is logged at debug level even when no exception is attached.
                if (!requestResult.Result)
                {
                    Debug.Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
                }
                _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Call only after ResultCollected returns true. The stored result is cleared on read, so a
        /// second call has nothing to read. A stored exception is thrown instead of returning the
        /// flag.
        /// </summary>
        public bool GetResult()
        {
            lock (_requestLock)
            {
                var holder = _result;
                _result = null;

                if (holder.Exception != null)
                {
                    throw holder.Exception;
                }

                return holder.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }
    }
}
