/*
 * Exposes configuration management as JSON-RPC methods. Reading, removing and sending a
 * configuration all go through the shared ConfigureParser. Remove, send and reload then call
 * ReloadService, which reloads the config handler and calls the subclass's Logout. Subclasses
 * supply Logout and GetStatus, and may change IgnoreAuthenticationParameters. Apart from those two
 * abstract methods, each underscore-named method in the region below forwards to its hyphenated
 * counterpart, so both spellings reach the same code.
 */
using System.Linq;
using Newtonsoft.Json.Linq;
using StreamJsonRpc;
using Shared.Debug;
using Shared.Service.Configurator;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public abstract class ConfiguratorJsonRpcService
    {
        private readonly ConfigureParser _configureParser;
        private readonly IServiceConfigHandler _configHandler;
        /// <summary>
        /// Passed unchanged to ConfigureParser.GetConfig on every get-config request; only
        /// subclasses can change it.
        /// </summary>
        protected bool IgnoreAuthenticationParameters = false;

        protected ConfiguratorJsonRpcService(ConfigureParser configureParser, IServiceConfigHandler configHandler)
        {
            _configureParser = configureParser;
            _configHandler = configHandler;
        }

        [JsonRpcMethod("get-config")]
        public StoredConfigurationContract GetConfig()
        {
            Log.Info("Received get config request");
            return _configureParser.GetConfig(IgnoreAuthenticationParameters);
        }

        [JsonRpcMethod("remove-config")]
        public GenericContract RemoveConfig()
        {
            Log.Info("Received request to remove config");
            var result = _configureParser.RemoveConfig();
            ReloadService();
            return result;
        }

        [JsonRpcMethod("send-config")]
        public ConfigurationResponseContract SendConfig(JToken configurationObject)
        {
            Log.Info("Received requested configuration");
            var configuration = configurationObject.ToObject<ConfigurationContract>();
            var parseResults = _configureParser.ParseConfigureParams(configuration);
            // Reload runs whatever the parse results were, even when every entry failed.
            ReloadService();
            return new ConfigurationResponseContract
            {
                Success = parseResults.Any(result => result.Success),
                Results = parseResults
            };
        }

        [JsonRpcMethod("request-reload")]
        public GenericContract RequestReload()
        {
            Log.Info("Received reload request");
            ReloadService();
            return new GenericContract { Success = true };
        }

        private void ReloadService()
        {
            // Reload comes before Logout, so the logout runs after the handler has picked up the
            // new configuration.
            _configHandler.Reload();
            Logout();
        }

        /// <summary>
        /// Also called internally by ReloadService after every config change, not only by remote
        /// clients.
        /// </summary>
        [JsonRpcMethod("logout")]
        public abstract void Logout();

        [JsonRpcMethod("get-status")]
        public abstract StatusContract GetStatus();

        #region Deprecated

        [JsonRpcMethod("get_config")]
        public StoredConfigurationContract GetConfigCompat() => GetConfig();

        [JsonRpcMethod("remove_config")]
        public GenericContract RemoveConfigCompat() => RemoveConfig();

        [JsonRpcMethod("send_config")]
        public ConfigurationResponseContract SendConfigCompat(JToken configurationObject) => SendConfig(configurationObject);

        [JsonRpcMethod("request_reload")]
        public GenericContract RequestReloadCompat() => RequestReload();

        [JsonRpcMethod("get_status")]
        public StatusContract GetStatusCompat() => GetStatus();

        #endregion Deprecated
    }
}
