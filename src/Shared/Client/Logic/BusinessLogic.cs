/*
 * Runs the client session as a polled state machine. Start loops until stopped, calling Process
 * and then sleeping. Each pass first applies any state that event handlers queued into
 * _queuedState, then runs the current state's Process. Every state change goes through
 * UpdateInternalState, where the current state's DoTransition calls DiscardState for the old state
 * and PrepareState for the new one, so sub-logic objects built by the factories exist only while
 * their states need them. Token, update and action center events feed consumables, site data and
 * session details to the action center provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Version;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Last site list sent to the action center. UpdateAvailableSites compares against it so an
        /// unchanged list is not sent again, and Logout empties it.
        /// </summary>
        private List<Site> _currentSites = new List<Site>();
        /// <summary>
        /// Created by PrepareState on entering LoggedInState, and released again when that state is
        /// discarded.
        /// </summary>
        private ControllerLogic _controllerLogic;
        /// <summary>
        /// Created on entering LoggedInState, but only disposed when DisconnectingState is
        /// discarded, so it outlives the logged-in state.
        /// </summary>
        private SitesLogic _sitesLogic;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly SetupLogic _setupLogic;
        private readonly bool _isPlap;

        /// <summary>
        /// Null until PrepareState creates them for LoggingInState or LoggedInState, and set back
        /// to null by DiscardState.
        /// </summary>
        private LoginLogic _loginLogic;
        private VpnDriverLogic _vpnDriverLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        private ClientAppLogic _clientAppLogic;

        /// <summary>
        /// Set by the Ready event and cleared by a setup update or by Logout. It is read only when
        /// a LoggingInState is prepared, where it is passed to the login logic factory.
        /// </summary>
        private bool _shouldAutoLogin = false;
        /// <summary>
        /// LogicTimeout, passed to Thread.Sleep, so it counts milliseconds between loop passes.
        /// </summary>
        private readonly int _processLoopWait;
        /// <summary>
        /// Set first in Dispose so entitlement updates that arrive during teardown no longer start
        /// a client update.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Loop condition for Start. Once it is false, setup and login no longer advance to the
        /// next state.
        /// </summary>
        private bool _keepRunning = true;
        /// <summary>
        /// Recorded by HandleOnLogout. It is handed to the login logic and decides whether
        /// ProcessDisconnecting removes the certificate and credentials.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Set by RefreshConnectionStatus and consumed once at the end of the next Process pass.
        /// </summary>
        private bool _updateConnectionStatus;
        private IInternalState _internalState;
        /// <summary>
        /// Written by event handlers and applied at the start of the next loop pass. The last write
        /// wins, so a later request replaces an earlier one that is still waiting.
        /// </summary>
        private IInternalState _queuedState;
        /// <summary>
        /// Error to show on the next login attempt. ProcessLoggingIn hands it to the login logic
        /// once and then clears it.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;
        /// <summary>
        /// Replaced on entering LoggingInState with the selected profile's controller URL and
        /// identity provider, and reset when DisconnectingState is discarded. Its Consumables list
        /// is also the lock shared by the update handler and PrepareState.
        /// </summary>
        private LoginData _loginData;
        private readonly Os _osInformation;

        

        /// <summary>
        /// Seeded with Idle, each step stays Idle only while both the accumulator and the next
        /// status are Idle. For example, Idle, Working, Idle folds to Idle, then Working, then
        /// Working.
        /// </summary>
        public LogicStatus Status => new[] { _vpnDriverLogic.Status, _controllerLogic.Status, _sitesLogic.Status }.Aggregate(LogicStatus.Idle, (acc, status) =>
        {
            if (new[] { acc, status }.All(s => s == LogicStatus.Idle))
            {
                return LogicStatus.Idle;
            }

            return LogicStatus.Working;
        });

        /// <summary>
        /// The initial _internalState is an IdleState. IdleState does not accept another IdleState,
        /// so with waitForReady the final transition is rejected and the client stays idle with no
        /// UI update until Ready arrives. Without it, the client moves straight to SetupState and
        /// notifies the UI.
        /// </summary>
        public BusinessLogic(
            LoginLogicFactory loginLogicFactory,
            VpnDriverLogicFactory vpnDriverLogicFactory,
            UserActionLogicFactory userActionLogicFactory,
            ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory,
            SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory,
            ClientAppsFactory clientAppsFactory,
            SetupLogic setupLogic,
            AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            bool waitForReady = true,
            bool isPlap = false)
        {
            _loginLogicFactory = loginLogicFactory;
            _vpnDriverLogicFactory = vpnDriverLogicFactory;
            _userActionLogicFactory = userActionLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _clientAppsFactory = clientAppsFactory;

            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;

            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;

            _internalState = new IdleState(this);
            _loginData = new LoginData();

            _osInformation = appConfig.SystemInformationProvider.OsInformation;
            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;
            _setupLogic = setupLogic;
            _isPlap = isPlap;
            // The action center gets the setup logic before AppSettings is built from it below.
            _actionCenterProvider.SetupLogic = _setupLogic;

            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;
            tokenProvider.OnClaimsTokenUpdated += TokenProviderClaimsTokenUpdated;

            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;

            // Setup as returned by RetrieveSetup(null), combined with the stored AutoStart and
            // AutoSaml flags and the provider's client type.
            actionCenterProvider.AppSettings = new AppSettings(_setupLogic.RetrieveSetup(null))
            {
                AutoStart = _settingsManager.AutoStart,
                AutoSaml = _settingsManager.AutoSaml,
                ClientType = actionCenterProvider.ClientType
            };

            _setupLogic.OnSetupWillBeUpdated += SetupWillBeUpdated;

            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;
            
            // The target goes through DoTransition like every other change, so the IdleState
            // target is rejected and only SetupState actually takes effect.
            UpdateInternalState(waitForReady ? new IdleState(this) : new SetupState(this), true);
        }

        /// <summary>
        /// Queues a return to setup unless setup is already current, and always turns off
        /// auto-login. The queued state applies only if the current state accepts it.
        /// </summary>
        private void SetupWillBeUpdated()
        {
            if (!(_internalState is SetupState))
            {
                _queuedState = new SetupState(this);
            }

            _shouldAutoLogin = false;
        }

        /// <summary>
        /// Acts only while logged in, because _userActionLifeCycleLogic exists only then. A message
        /// of the day is the only consumable built here, and an empty list is still passed on.
        /// </summary>
        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            if (!(_internalState is LoggedInState))
            {
                return;
            }

            List<IConsumable> consumables = new List<IConsumable>();

            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }

            _userActionLifeCycleLogic.Consume(consumables);
        }
        
        /// <summary>
        /// A null update is ignored. Otherwise the ringfence rules and site entitlements are always
        /// pushed, while a client update starts only when a URL is present and the object is not
        /// being disposed.
        /// </summary>
        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if(authorizationData == null)
            {
                return;
            }

            HandleTokenConsumables(authorizationData);
             
            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.SiteEntitlements = authorizationData.SiteEntitlements;

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }

            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        /// <summary>
        /// A null token clears the username. The details are read, changed and assigned back so
        /// that the provider's setter receives the change.
        /// </summary>
        private void TokenProviderClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            SessionDetailsContract sessionDetails = _actionCenterProvider.SessionDetails;
            sessionDetails.Username = claimsToken?.Info.Username;
            _actionCenterProvider.SessionDetails = sessionDetails;
        }

        /// <summary>
        /// Disposes every sub-logic that exists, ends the loop through Shutdown, and detaches the
        /// logout and ready handlers so no new state can be queued.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            _logoutErrorMessage = null;

            _vpnDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            
            Shutdown();

            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            Log.Debug("Dispose finished");
        }

        /// <summary>
        /// Empties the same list instance and hands it to the action center, clears tokens,
        /// entitlements and ringfence rules, and unpauses the platform tools.
        /// </summary>
        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _shouldAutoLogin = false;

            _currentSites.Clear();
            _actionCenterProvider.Sites = _currentSites;
            _tokenProvider.CleanUp();
            _actionCenterProvider.SiteEntitlements = new List<SiteEntitlements>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();
            _platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Blocks the calling thread until _keepRunning turns false. Each pass stamps the time
        /// since start, runs Process, then sleeps.
        /// </summary>
        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info("ApplicationVersion: " + ApplicationVersion.Current()?.Version);
            Log.Info("OSInformation: " + _osInformation.Name + " " + _osInformation.Version);
            Log.Info($"RuntimeVersion:  {Environment.Version}");
            while (_keepRunning)
            {
                Time loopStartTime = Time.GetTimeInSecondsSinceStart();
                Process(loopStartTime);
                Thread.Sleep(_processLoopWait);
            }
        }

        /// <summary>
        /// A queued state is applied first, so a logout or setup request raised between passes is
        /// handled before the state's own work.
        /// </summary>
        private void Process(Time currentTime)
        {
            UpdateToQueuedState();

            _internalState.Process(currentTime);

            if(!_updateConnectionStatus)
            {
                return;
            }

            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        /// <summary>
        /// Called by DoTransition before _internalState changes, so the old state is still current
        /// here.
        /// </summary>
        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug($"Prepare state '{internalState.PrintClassName()}'");

            // Sends the current state to the UI on entering setup when no setup exists yet and no
            // migration is pending.
            if(internalState is SetupState && !_actionCenterProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate)
            {
                _actionCenterProvider.SendCurrentState();
            }

            if (internalState is LoggingInState)
            {
                // With no selected profile, both the controller URL and the identity provider end
                // up null.
                _loginData = new LoginData
                {
                    ControllerUrl = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.ControllerUrl,
                    IdentityProvider = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.IdentityProvider
                };
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, _isPlap);
            }

            if (internalState is LoggedInState)
            {
                // Built in dependency order: the site status provider feeds the VPN driver and
                // sites logic, user actions feed sites, client apps and the controller, and client
                // apps need the sites logic.
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);
                _vpnDriverLogic = _vpnDriverLogicFactory.Create(_siteStatusProvider);
                _vpnDriverLogic.OnVpnDriverSettingsChanged += HandleOnSessionDetailsChanged;

                // a client update download completes on its own thread (HandleUpdateStateChanged)
                lock (_loginData.Consumables)
                {
                    _userActionLifeCycleLogic = _userActionLogicFactory.Create(_loginData.IdentityProvider);
                    // Delivers consumables queued before login, such as an update result. Doing
                    // this under the same lock as HandleUpdateStateChanged means each result goes
                    // either into the list or to the new logic.
                    _userActionLifeCycleLogic.Consume(_loginData.Consumables);
                }

                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _userActionLifeCycleLogic);

                _clientAppLogic = _clientAppsFactory.Create(_sitesLogic, _userActionLifeCycleLogic);
                // Uses the entitlements the token handler already pushed to the action center.
                _clientAppLogic.ParseEntitlementToken(_actionCenterProvider.SiteEntitlements);

                _controllerLogic = _controllerLogicFactory.Create(_loginData, _userActionLifeCycleLogic);
                _controllerLogic.OnLogout += HandleOnLogout;

                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;

                // Requested only after every consumer of the site status provider exists.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        /// <summary>
        /// Keeps at most one update consumable. If user actions do not exist yet, the result waits
        /// in the list for PrepareState; otherwise it is consumed at once and not stored.
        /// </summary>
        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            lock (_loginData.Consumables)
            {
                _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
                UpdateClientConsumable consumable = new UpdateClientConsumable(updateResult);

                if (_userActionLifeCycleLogic == null)
                {
                    _loginData.Consumables.Add(consumable);
                    return;
                }

                _userActionLifeCycleLogic?.Consume(consumable);
            }
        }


        /// <summary>
        /// Copies only the connected flag and the IPv4 and IPv6 addresses from the VPN driver into
        /// the action center's session details.
        /// </summary>
        private void HandleOnSessionDetailsChanged(SessionDetailsContract vpnSessionDetails)
        {
            SessionDetailsContract sessionDetails = _actionCenterProvider.SessionDetails;

            sessionDetails.Connected = vpnSessionDetails.Connected;
            sessionDetails.Ip4 = vpnSessionDetails.Ip4;
            sessionDetails.Ip6 = vpnSessionDetails.Ip6;

            _actionCenterProvider.SessionDetails = sessionDetails;
        }


        /// <summary>
        /// Called with the outgoing state before PrepareState. Leaving LoggedInState releases the
        /// controller, user actions and idle logic, but the VPN driver, site status provider, sites
        /// and client apps stay alive until DisconnectingState is discarded.
        /// </summary>
        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug($"Discard state '{internalState.PrintClassName()}'");
            if (internalState is LoggingInState)
            {
                _loginLogic.Dispose();
                _loginLogic = null;
            }

            if (internalState is LoggedInState)
            {
                _vpnDriverLogic.OnVpnDriverSettingsChanged -= HandleOnSessionDetailsChanged;

                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;

                _userActionLifeCycleLogic.Dispose();
                _userActionLifeCycleLogic = null;

                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            if (internalState is DisconnectingState)
            {
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;

                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;

                _sitesLogic.Dispose();
                _sitesLogic = null;

                _clientAppLogic.Dispose();
                _clientAppLogic = null;

                // From here on the certificate removal in ClearLoginSettings would no longer see
                // the controller URL.
                _loginData = new LoginData();
            }
        }

        /// <summary>
        /// Does nothing while the platform reports the client should not run. Otherwise each
        /// sub-logic advances in turn, and the resulting site list is published last.
        /// </summary>
        internal void ProcessSubLogic(Time currentTime)
        {
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            _clientIdleLogic.Process(currentTime);
            _userActionLifeCycleLogic.Process();
            _controllerLogic.Process(currentTime);
            ProcessVpnDriver(currentTime);
            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            _clientAppLogic.Process();
            UpdateAvailableSites();
        }

        /// <summary>
        /// Moves to logging in once setup reports completion, unless shutdown has begun.
        /// </summary>
        public void ProcessSetup(Time currentTime)
        {
            if (!_setupLogic.Process(currentTime) || !_keepRunning)
            {
                return;
            }

            UpdateInternalState(new LoggingInState(this));
        }

        /// <summary>
        /// The logout error message is passed only once. After a successful login, the
        /// LoggedInState is entered without a UI update, a full sub-logic pass runs, and only then
        /// is the UI notified.
        /// </summary>
        internal void ProcessLoggingIn(Time currentTime)
        {
            bool loginSucceeded = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout);
            _logoutErrorMessage = null;

            if (!loginSucceeded || !_keepRunning)
            {
                return;
            }

            UpdateInternalState(new LoggedInState(this, _settingsManager.TimeoutSettings.ConnectingStatusTimeout), false);

            // Process a full loop of all of the log in things which naturally wants to be processed all at once
            ProcessVpnDriver(currentTime);
            ProcessSubLogic(currentTime);

            NotifyNewState(_internalState);
        }

        /// <summary>
        /// Credentials and the certificate are cleared before the transition to setup, because
        /// discarding DisconnectingState replaces _loginData and its controller URL.
        /// </summary>
        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");

            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _actionCenterProvider.AppSettings.Setup.ClearRememberMe();
            }

            Logout();
            // Discarding DisconnectingState here disposes the VPN driver, site status provider,
            // sites and client apps.
            UpdateInternalState(new SetupState(this));
            _actionCenterProvider.CleanUp();
            _actionCenterProvider.SendCurrentState();
            Log.Debug($"Disconnect complete, internalstate '{_internalState}'");
        }

        /// <summary>
        /// An incompatible driver API is only logged. A driver malfunction queues a logout that
        /// keeps credentials and carries the error text.
        /// </summary>
        public void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (VpnDriverMalfunctionException e)
            {
                Log.Error("Error in TUN driver. Error: " + e.Message);
                HandleOnLogout(false, new ErrorMessage(e.Message));
            }
        }

        /// <summary>
        /// Reads the queued state into a local once, so a handler writing concurrently cannot
        /// change what is applied in this pass.
        /// </summary>
        private void UpdateToQueuedState()
        {
            IInternalState queuedState = _queuedState;
            if (queuedState == null)
            {
                return;
            }
            Log.Debug($"Queued state '{queuedState}']");
            if (queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            // A transition the current state rejects is dropped silently, and the queued entry is
            // still cleared below.
            UpdateInternalState(queuedState);
            // a state queued by another thread meanwhile stays for the next loop
            Interlocked.CompareExchange(ref _queuedState, null, queuedState);
        }

        /// <summary>
        /// From Idle, the client waits for the next pass to enter setup. In any other state, it
        /// just resends the current state to the UI.
        /// </summary>
        private void HandleOnReady(ReadyParams readyParams)
        {
            _shouldAutoLogin = readyParams.AutoLogin;
            
            if (_internalState is IdleState)
            {
                _queuedState = new SetupState(this);
            }
            else
            {
                _actionCenterProvider.SendCurrentState();
            }
        }

        /// <summary>
        /// Drops any pending state change before it is applied.
        /// </summary>
        private void ActionCenterProviderOnCleanUpState()
        {
            _queuedState = null;
        }

        /// <summary>
        /// Shared by the UI, the controller, the VPN driver malfunction path and the idle sign-out.
        /// Only the flags are recorded here; the next loop pass does the disconnect.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _logoutErrorMessage = errorMessage;
        }

        /// <summary>
        /// Does the same as Shutdown, for the action center's request.
        /// </summary>
        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        /// <summary>
        /// The status is pushed at the end of the next loop pass rather than right away.
        /// </summary>
        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        /// <summary>
        /// DoTransition both checks the target and runs DiscardState and PrepareState. The state
        /// field is assigned afterwards, which is why the log can still print the previous state.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }
            Log.Debug($"NewLogicState '{newState}', prev '{_internalState}']");
            
            _internalState = newState;

            if(!updateUi)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// Any exception from the status setter is swallowed, so it cannot abort a transition or
        /// the loop.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            try
            {
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Uses the controller URL of the current login data to locate the certificate to remove.
        /// </summary>
        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);

            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// Example: three sites with one connected gives Partially, and an empty list gives None
        /// because zero connected is checked first.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            List<Site> services = _sitesLogic.GetSites();

            int numConnectedServices = services.Count(service => service.Connected);
            if (numConnectedServices == 0)
            {
                return ConnectedSitesStatus.None;
            }
            if (numConnectedServices != services.Count)
            {
                return ConnectedSitesStatus.Partially;
            }

            return ConnectedSitesStatus.All;
        }

        /// <summary>
        /// Fills each site from the entitlement token with the same name; a site without a token
        /// gets null names and a count of zero. The latest list is always stored, but it is sent
        /// only when it differs.
        /// </summary>
        private void UpdateAvailableSites()
        {
            List<Site> updatedSites = _sitesLogic.GetSites();

            updatedSites.ForEach(site =>
            {
                EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);

                site.ShortName = entitlementToken?.SiteInfo.ShortName;
                site.Description = entitlementToken?.SiteInfo.Description;
                site.EntitlementCount = entitlementToken?.SiteEntitlements.Entitlements.Count ?? 0;
            });

            if (!Site.AreSitesEqual(updatedSites, _currentSites))
            {
                _actionCenterProvider.Sites = updatedSites;
            }

            _currentSites = updatedSites;
        }

        /// <summary>
        /// Keeps stored credentials and shows a localized warning on the next login.
        /// </summary>
        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }

        /// <summary>
        /// A failed shortcut is reported only when user actions exist, that is, while logged in.
        /// </summary>
        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            if (!succeeded)
            {
                _userActionLifeCycleLogic?.Consume(new UnsupportedShortcutConsumable(source));
            }
        }
    }
}
