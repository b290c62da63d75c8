/*
 * Supplies the JSON-RPC service used when running headless. Each CreateService call builds a new
 * HeadlessJsonRpcService, and all of them share the same ConfigureParser and ServiceUiHandler. The
 * service inherits configuration handling from ConfiguratorJsonRpcService and overrides logout and
 * status so that both go through the ServiceUiHandler.
 */
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service.Headless
{
    public class HeadlessConnectionFactory : IJsonRpcServiceOnConnectionFactory
    {
        private readonly ConfigureParser _configureParser;
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
        {
            _configureParser = configureParser;
            _serviceUiHandler = serviceUiHandler;
        }

        public object CreateService()
        {
            return new HeadlessJsonRpcService(_configureParser, _serviceUiHandler);
        }
    }

    class HeadlessJsonRpcService: ConfiguratorJsonRpcService
    {
        private readonly ServiceUiHandler _serviceUiHandler;

        public HeadlessJsonRpcService(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler) : base(configureParser, serviceUiHandler)
        {
            _serviceUiHandler = serviceUiHandler;
        }

        public override void Logout()
        {
            // The handler ignores the request when the connection is already down or going down.
            _serviceUiHandler.RequestLogout();
        }

        public override StatusContract GetStatus()
        {
            Log.Info("Received status request");
            // Errors is null while a new config is pending, so the errors key is left out of the
            // reply in that case.
            return new StatusContract {Status = _serviceUiHandler.GetConnectionStatus(), Errors = _serviceUiHandler.GetLastErrors()};
        }
    }
}
