/*
 * Owns one BusinessLogic built by a LogicFactory and runs its Start method on a dedicated
 * long-running thread. Subclasses call StartBusinessLogic, then ShutdownBusinessLogic and
 * WaitForBusinessLogicThread to stop it, and Dispose last. The wait needs the thread handle that
 * StartBusinessLogic creates, so it must come after a start. Starting also routes the OpenSSL
 * shim's log output into the debug log.
 */
using Shared.Client.Logic;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl;
using Shared.Utility.Thread;
using System;
using Environment = System.Environment;
using OpenSslWrapper = Shared.Openssl.OpenSslWrapper;

namespace Shared.Client.App
{
    public class ApplicationContext : IDisposable
    {
        private BusinessLogic _businessLogic;
        private LongThreadHandle _businessLogicThread;

        protected ApplicationContext(LogicFactory logicFactory, bool waitForReady = true, bool isPlap = false)
            : this(logicFactory.CreateBusinessLogic(waitForReady, isPlap))
        {
        }

        private ApplicationContext(BusinessLogic businessLogic)
        {
            _businessLogic = businessLogic;
        }

        /// <summary>
        /// Shuts the logic down before disposing it, then drops the reference, so a second call
        /// returns at once.
        /// </summary>
        public virtual void Dispose()
        {
            if (_businessLogic == null)
            {
                return;
            }

            _businessLogic.Shutdown();
            _businessLogic.Dispose();
            _businessLogic = null;
        }

        protected void ShutdownBusinessLogic()
        {
            Log.Debug("Shutdown business logic");
            _businessLogic?.Shutdown();
        }

        protected void StartBusinessLogic()
        {
            Log.Info($"Running as user '{Environment.UserName}'.");

            SetShimLogging();
            
            _businessLogicThread = LongThread.Run(() =>
            {
                // The thread ends when Start returns, and that is what WaitForBusinessLogicThread
                // waits for.
                _businessLogic.Start();
                Log.Debug("BusinessLogic Thread ended");
            }, "Business Logic");
        }

        /// <summary>
        /// Kept in a static field so the delegate given to set_log_callback stays referenced for
        /// the life of the process and cannot be collected while the shim may still call it.
        /// </summary>
        private static readonly OpenSslWrapper.LogCallback LogCallback = new OpenSslWrapper.LogCallback(LogFunction);

        private static void SetShimLogging()
        {
            // With Log.Level at Debug or above the shim logs at its Debug level; otherwise it logs
            // at its default level.
            var shimLogLevel = Log.Level >= LogLevel.Debug
                ? OpenSslWrapper.ShimLogLevel.Debug
                : OpenSslWrapper.ShimLogLevel.Default;
            OpenSslWrapper.set_log_callback(LogCallback, shimLogLevel);
        }

        private static void LogFunction(string text)
        {
            Log.Debug($"SHIM: '{text}'");
        }

        protected void WaitForBusinessLogicThread()
        {
            Log.Debug("Waiting for logic thread to end");
            _businessLogicThread.Wait();
            Log.Debug("Logic thread ended");
        }
    }
}
