/*
 * Wraps a started thread so callers can block until it ends; Wait joins with no timeout, logging
 * before and after at trace level.
 */
using System.Threading;
using Shared.Debug;

namespace Shared.Utility.Thread
{
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;

        public LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }

        public void Wait()
        {
            Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} ...");
            _thread.Join();
            Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} DONE...");
        }
    }
}
