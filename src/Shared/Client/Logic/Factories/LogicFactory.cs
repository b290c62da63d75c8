/*
 * Assembles the client's business-logic object graph. The private constructor builds the shared
 * services once (token provider, certificate provider, untrusted-claims handler, controller API
 * and controller login API) and hands the same instances to each component factory, so every
 * BusinessLogic created later shares them. The entry points differ in how the VPN driver, update
 * logic and provider-handler factory are supplied. Proxy builds a Lite client, Mobile builds a
 * Full client with NullVersionUpdateLogic, and the public constructor derives a default VPN driver
 * from a text communication factory. CreateBusinessLogic then passes all factories and shared
 * services into a new BusinessLogic.
 */
using Shared.Base.Types;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.FIDO2;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic
{
    public class LogicFactory
    {
        /// <summary>
        /// Supplies the settings manager, secure storage, system information, claim providers and
        /// platform tools. The private properties below read through it on each access rather than
        /// caching its values.
        /// </summary>
        private readonly AppConfiguration _appConfig;

        private readonly ActionCenter _actionCenter;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly SetupLogic _setupLogic;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;

        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;

        /// <summary>
        /// Builds a Lite client with its own ProviderHandlerFactory, created from the given action
        /// center.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, IVpnDriver vpnDriver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic)
        {
            var providerHandlerFactory = new ProviderHandlerFactory(actionCenter);
            return new LogicFactory(appConfig, vpnDriver, actionCenter, versionUpdateLogic, providerHandlerFactory, ClientType.Lite);
        }

        /// <summary>
        /// Builds a Full client that takes a caller-supplied ProviderHandlerFactory and uses
        /// NullVersionUpdateLogic in place of a real update logic.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, IVpnDriver vpnDriver, ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory)
        {
            return new LogicFactory(appConfig, vpnDriver, actionCenter, 
                new NullVersionUpdateLogic(), providerHandlerFactory, ClientType.Full);
        }

        /// <summary>
        /// Builds the VPN driver from the pipe factory through CreateDefaultVpnDriver, then chains
        /// to the private constructor. isAlwaysOnClient defaults to false and is used only by
        /// SiteStatusProviderFactory.
        /// </summary>
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory pipeFactory, ActionCenter actionCenter, 
            IVersionUpdateLogic updateLogic, ClientType clientType, bool isAlwaysOnClient = false)
        : this(
            appConfig,
            CreateDefaultVpnDriver(pipeFactory, appConfig.PlatformTools),
            actionCenter,
            updateLogic,
            new ProviderHandlerFactory(actionCenter),
            clientType,
            isAlwaysOnClient) {
            }

        /// <summary>
        /// Construction order matters. The token provider must exist before the certificate
        /// provider, and both, together with the claims handler, are needed by ControllerApi.
        /// ControllerApi in turn feeds ControllerLoginApi, which SetupLogic and the login handler
        /// factory depend on.
        /// </summary>
        private LogicFactory(AppConfiguration appConfig, IVpnDriver vpnDriver, ActionCenter actionCenter, 
            IVersionUpdateLogic versionUpdateLogic, ProviderHandlerFactory providerHandlerFactory,
            ClientType clientType, bool isAlwaysOnClient = false)
        {
            _appConfig = appConfig;
            _actionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;
            // One TokenProvider is shared by the certificate provider, both controller APIs and
            // every factory below.
            _tokenProvider = new TokenProvider();
            // A single claims handler is shared by the controller API and the user-action, sites
            // and site-status factories. Its script timeout and update interval are read from the
            // timeout settings once, here.
            var untrustedClaimsHandler = new UntrustedClaimsHandler(
                actionCenter,
                appConfig.SystemInformationProvider,
                appConfig.DemandClaimProvider,
                appConfig.DeviceScriptHandler,
                TimeoutSettings.RunScriptTimeout,
                TimeoutSettings.DeviceClaimsUpdateInterval,
                clientType);
            _certificateProvider = new Provider.CertificateProvider(appConfig.SecureStorage, _tokenProvider);
            var deviceInfo = appConfig.SystemInformationProvider.DeviceInfo;
            var controllerApi = new ControllerApi(SecureStorage, _certificateProvider, _tokenProvider,
                    untrustedClaimsHandler, deviceInfo, TimeoutSettings.ConnectionTimeout);
            var controllerLoginApi = new ControllerLoginApi(controllerApi, _certificateProvider,
                    SecureStorage, _tokenProvider, deviceInfo);
            _setupLogic = new SetupLogic(SettingsManager, SecureStorage, controllerLoginApi);
            var loginHandlerFactory = new LoginHandlerFactory(providerHandlerFactory,
                    appConfig.SettingsManager, appConfig.SecureStorage, actionCenter, controllerLoginApi, appConfig.FIDO2Communication);
            _loginLogicFactory = new LoginLogicFactory(loginHandlerFactory);
            _vpnDriverLogicFactory = new VpnDriverLogicFactory(vpnDriver, _certificateProvider);
            _userActionLogicFactory = new UserActionLogicFactory(actionCenter, controllerApi, untrustedClaimsHandler, providerHandlerFactory, appConfig.FIDO2Communication);
            // IsService is read once, so the controller and idle factories keep the value it had
            // at construction time.
            _controllerLogicFactory = new ControllerLogicFactory(SettingsManager.IsService, controllerApi, _tokenProvider, _certificateProvider);
            _sitesLogicFactory = new SitesLogicFactory(vpnDriver, appConfig.SettingsManager.TimeoutSettings, _tokenProvider,
                untrustedClaimsHandler, _certificateProvider);
            _siteStatusProviderFactory = new SiteStatusProviderFactory(_tokenProvider,
                _certificateProvider, controllerApi, untrustedClaimsHandler, isAlwaysOnClient);
            _clientIdleLogicFactory = new ClientIdleLogicFactory(SettingsManager.IsService, controllerApi, _appConfig.SystemInformationProvider);
            _clientAppsFactory = new ClientAppsFactory(_actionCenter);
        }

        /// <summary>
        /// Each call builds a new BusinessLogic, but all of them share the factories and services
        /// created in the constructor. waitForReady (default true) and isPlap (default false) are
        /// passed through unchanged.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true, bool isPlap = false)
        {
            return new BusinessLogic(_loginLogicFactory, _vpnDriverLogicFactory, _userActionLogicFactory, 
                _controllerLogicFactory, _sitesLogicFactory, _siteStatusProviderFactory,
                _clientIdleLogicFactory, _clientAppsFactory, 
                _setupLogic, _appConfig, _versionUpdateLogic, _tokenProvider, _actionCenter, _certificateProvider, 
                waitForReady, isPlap);
        }

        /// <summary>
        /// Ties driver pause events to the platform's Pause flag. A pause or resume message sets
        /// the flag to the received value, and any status change resets it to false.
        /// </summary>
        private static IVpnDriver CreateDefaultVpnDriver(ITextCommunicationFactory communicationFactory, IPlatformTools platformTools)
        {
            var communication = new VpnDriverCommunication(communicationFactory);
            // In other platforms where the drivers are not supported/available. We show a dialog for pause event.
            communication.OnPauseOrResumeReceived += pause => platformTools.Pause = pause;
            communication.OnStatusChanged += _ => platformTools.Pause = false;
            return new Components.VpnDriver.VpnDriver(communication);
        }
    }
}
