/*
 * Keeps the VPN driver connected and deployed, driven by repeated Process calls. Event handlers
 * only record state: a new config, a FIPS request or a driver error. Process then acts on that
 * state in order: it throws a stored error, waits out the reconnect timeout after a failure,
 * connects, enables FIPS, reports disconnected gateways and synchronizes the site config. Site
 * status from the driver goes to the provider and is raised as session details. Status is Idle
 * only when a pass succeeds with the driver in sync.
 */
using System;
using System.IO;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver
{
    public delegate void VpnDriverSettingsChangedDelegate(SessionDetailsContract sessionDetails);

    /// <summary>
    /// Keeps the VPN driver connected and deployed with the current site configuration, and reports what it says.
    /// </summary>
    public class VpnDriverLogic : IDisposable
    {
        private readonly IVpnDriver _vpnDriver;
        /// <summary>
        /// Reset after a successful pass and activated after an IOException. Process waits for it
        /// only while a failure is recorded.
        /// </summary>
        private readonly TimeoutIncreasing _reconnectTimeout;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private SiteConfig _siteConfig;
        /// <summary>
        /// The config last handed to the driver, compared with _siteConfig to spot new configs.
        /// </summary>
        private SiteConfig _synchronizedSiteConfig;
        private bool _connectFailed;
        /// <summary>
        /// Cleared only after EnableFIPSMode returns, so a failed call is retried on the next pass.
        /// </summary>
        private bool _fipsPending;
        /// <summary>
        /// A driver error kept until the next Process, which throws it once.
        /// </summary>
        private string _driverError;

        public event VpnDriverSettingsChangedDelegate OnVpnDriverSettingsChanged;

        public LogicStatus Status { get; private set; } = LogicStatus.Working;

        public VpnDriverLogic(IVpnDriver vpnDriver, TimeoutIncreasing timeout, ISiteStatusProvider siteStatusProvider, ICertificateProvider certificateProvider)
        {
            _vpnDriver = vpnDriver;
            _reconnectTimeout = timeout;
            _siteStatusProvider = siteStatusProvider;
            _siteConfig = siteStatusProvider.SiteConfig;
            // A FIPS request already present at start is applied on the first pass.
            _fipsPending = siteStatusProvider.FipsEnabled;

            _siteStatusProvider.OnSiteConfigUpdated += HandleSiteConfigUpdated;
            _siteStatusProvider.OnFipsEnabledUpdated += HandleFipsEnabled;
            _vpnDriver.OnSiteStatusChanged += HandleSiteStatusChanged;
            _vpnDriver.OnError += HandleError;
            _vpnDriver.OnConnectionChanged += HandleConnectionChanged;
        }

        public void Process(Time currentTime)
        {
            if (_driverError != null)
            {
                // Cleared before throwing, so the next Process carries on normally.
                var error = _driverError;
                _driverError = null;
                throw new VpnDriverMalfunctionException(error);
            }

            // After a failure, passes are skipped until the reconnect timeout has run out.
            if (_connectFailed && !_reconnectTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            try
            {
                if (!_vpnDriver.Connected)
                {
                    Status = LogicStatus.Working;
                    _vpnDriver.Connect();
                    // A new connection needs FIPS enabled again whenever the provider has it on.
                    _fipsPending = _siteStatusProvider.FipsEnabled;
                }

                if (_fipsPending)
                {
                    _vpnDriver.EnableFIPSMode();
                    _fipsPending = false;
                }

                // Sent only when there is at least one gateway.
                var disconnectedGateways = _siteStatusProvider.PopDisconnectedSites();
                if (disconnectedGateways.Count > 0)
                {
                    _vpnDriver.GatewayDisconnected(disconnectedGateways);
                }

                // A null config is never deployed. The config is sent when it is new, or when the
                // driver reports it out of sync, for example after a reconnect.
                if (_siteConfig != null && (_siteConfig != _synchronizedSiteConfig || _vpnDriver.OutOfSync))
                {
                    _vpnDriver.SynchronizeSiteConfig(_siteConfig);
                    _synchronizedSiteConfig = _siteConfig;
                }

                _connectFailed = false;
                _reconnectTimeout.Reset();
                // Working while the driver still differs from the wanted config.
                Status = _vpnDriver.OutOfSync ? LogicStatus.Working : LogicStatus.Idle;
            }
            catch (IOException e)
            {
                Log.Warn($"VPN driver is not reachable. {e.Message}");
                _connectFailed = true;
                _reconnectTimeout.ActivateTimeout(currentTime);
                Status = LogicStatus.Working;
            }
        }

        public void Dispose()
        {
            // Handlers are removed first, so events raised while undeploying no longer reach this
            // object.
            _siteStatusProvider.OnSiteConfigUpdated -= HandleSiteConfigUpdated;
            _siteStatusProvider.OnFipsEnabledUpdated -= HandleFipsEnabled;
            _vpnDriver.OnSiteStatusChanged -= HandleSiteStatusChanged;
            _vpnDriver.OnError -= HandleError;
            _vpnDriver.OnConnectionChanged -= HandleConnectionChanged;

            try
            {
                _vpnDriver.UnDeploy();
            }
            catch (IOException e)
            {
                // An unreachable driver must not stop disposal, so the failure is only logged.
                Log.Warn($"Could not undeploy the sites from the VPN driver. {e.Message}");
            }
        }

        private void HandleSiteConfigUpdated(SiteConfig siteConfig)
        {
            // The deploy happens on the next Process.
            _siteConfig = siteConfig;
            Status = LogicStatus.Working;
        }

        private void HandleFipsEnabled()
        {
            _fipsPending = true;
        }

        private void HandleConnectionChanged(bool connected)
        {
            Status = LogicStatus.Working;
            if (!connected)
            {
                // Losing the driver raises empty session details.
                OnVpnDriverSettingsChanged?.Invoke(new SessionDetailsContract());
            }
        }

        private void HandleError(VpnDriverError code, string message)
        {
            Log.Error($"VPN driver error '{code}': {message}");
            // Only the last error before the next Process is kept.
            _driverError = message;
        }

        private void HandleSiteStatusChanged(Sites.Types.Sites sites, string ip4, string ip6)
        {
            _siteStatusProvider.Sites = sites;
            OnVpnDriverSettingsChanged?.Invoke(new SessionDetailsContract
            {
                Connected = sites.Statuses.Values.Any(status => status.SiteState == SiteState.Up),
                Ip4 = ip4,
                Ip6 = ip6
            });
        }
    }
}
