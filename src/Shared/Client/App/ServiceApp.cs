/*
 * Runs the client as a system service. The base class owns the business logic, created without
 * waiting for ready. A ServiceListener accepts connections and hands them to a headless connection
 * factory built from the configuration manager, the setup and a ServiceUiHandler. StartService
 * starts the listener before the business logic, and Dispose tears them down in the reverse order.
 */
using System;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.Ui;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App
{
    public class ServiceApp: ApplicationContext, ISystemService
    {
        private readonly ServiceListener _serviceListener;
        private readonly ServiceUiHandler _serviceUiHandler;

        public ServiceApp(ActionCenter actionCenter, IServiceServerCommunicationFactory communicationServerFactory, IConfiguratorManager configurationManager, IPlatformTools platformTools, LogicFactory logicFactory, bool isPlap = false)
            : base(logicFactory, false, isPlap)
        {
            _serviceUiHandler = new ServiceUiHandler(actionCenter, configurationManager, platformTools, isPlap);
            
            _serviceListener = new ServiceListener(communicationServerFactory,
                                                   new HeadlessConnectionFactory(
                                                       new ConfigureParser(configurationManager, actionCenter.AppSettings.Setup),
                                                       _serviceUiHandler));
        }

        /// <summary>
        /// The UI handler goes first; then the business logic is shut down and its thread joined
        /// before the listener closes. base.Dispose then shuts the logic down again and disposes
        /// it.
        /// </summary>
        public override void Dispose()
        {
            _serviceUiHandler.Dispose();
            ShutdownBusinessLogic();
            WaitForBusinessLogicThread();
            _serviceListener.Dispose();
            base.Dispose();
        }

        public void StartService(bool blocking = false)
        {
            // Each call adds another handler that logs unhandled exceptions as fatal.
            AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
            {
                var e = (Exception) args.ExceptionObject;
                Log.Fatal("Service".CreateCallerLog($"Unhandled exception '{e}'"));
            };

            _serviceListener.Start();
            StartBusinessLogic();

            if (blocking)
            {
                WaitForBusinessLogicThread();
            }
        }
    }
}
