/*
 * Hosts the client: it starts the business logic from its ApplicationContext base, then a service
 * listener built by an injected factory, and waits for the logic thread to end. Any unhandled
 * exception in the process is logged as fatal.
 */
using Shared.Client.Logic;
using Shared.Client.Service;
using Shared.Debug;
using Shared.Extensions;
using System;

namespace Shared.Client.App
{
    public class App : ApplicationContext
    {
        private const bool _isDebug = false;
        public const bool DefaultQuitOnConnectionLost = true;
        private readonly IServiceListenerFactory _serviceListenerFactory;
        private IServiceListener _serviceListener;

        public App(LogicFactory logicConfig, IServiceListenerFactory serviceListenerFactory) : base(logicConfig)
        {
            _serviceListenerFactory = serviceListenerFactory;

            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var e = (Exception) args.ExceptionObject;
                Log.Fatal("App".CreateCallerLog($"Unhandled exception '{e}"));
            };
        }

        public static TReturnType EvaluateIfRelease<TReturnType>(Func<TReturnType> func)
        {
            return func();
        }

        /// <summary>
        /// Nulling the field after disposal lets a later Dispose or RestartServiceListener skip the
        /// released listener.
        /// </summary>
        public override void Dispose()
        {
            _serviceListener?.Dispose();
            _serviceListener = null;
            base.Dispose();
        }

        /// <summary>
        /// Disposes any current listener before building a fresh one, so repeated calls keep one
        /// live listener.
        /// </summary>
        public void RestartServiceListener()
        {
            _serviceListener?.Dispose();
            _serviceListener = _serviceListenerFactory.CreateServiceListener();
            _serviceListener.Start();
        }
        
        /// <summary>
        /// Blocks the caller; the logic starts before the listener, then the call waits on the
        /// logic thread.
        /// </summary>
        public void RunUntilExit()
        {
            StartBusinessLogic();
            RestartServiceListener();
            WaitForBusinessLogicThread();
        }
    }
}
