/*
 * Implements IVpnDriver on top of VpnDriverCommunication. Its notifications are passed on as this
 * class's events, and calls become named JSON-RPC requests. It keeps two configs: the one last
 * asked for and the one last deployed. A deploy is sent only when they differ by !=. A status
 * change of the link clears the deployed config, so the next synchronize deploys again.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The VPN driver daemon, reached over its JSON-RPC link.
    /// </summary>
    public class VpnDriver : IVpnDriver
    {
        private readonly VpnDriverCommunication _communication;
        /// <summary>
        /// The config last passed to SynchronizeSiteConfig, or null after UnDeploy.
        /// </summary>
        private SiteConfig _siteConfig;
        /// <summary>
        /// Set only after a deploy or undeploy request returns, so a request that throws leaves the
        /// driver out of sync.
        /// </summary>
        private SiteConfig _deployedSiteConfig;

        public event OnSiteStatusChangedDelegate OnSiteStatusChanged;
        public event OnErrorDelegate OnError;
        public event OnConnectionChangedDelegate OnConnectionChanged;
        public event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        public event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        public VpnDriver(VpnDriverCommunication communication)
        {
            _communication = communication;
            _communication.OnSiteStatusReceived += (sites, ip4, ip6) => OnSiteStatusChanged?.Invoke(sites, ip4, ip6);
            _communication.OnErrorReceived += (code, message) => OnError?.Invoke(code, message);
            _communication.OnControlChannelMessageReceived += (siteId, message) => OnControlChannelMessageReceived?.Invoke(siteId, message);
            _communication.OnControlChannelErrorReceived += siteId => OnControlChannelErrorReceived?.Invoke(siteId);
            _communication.OnStatusChanged += status =>
            {
                // a restarted daemon has nothing deployed
                _deployedSiteConfig = null;
                OnConnectionChanged?.Invoke(status == VpnDriverCommunicationStatus.Connected);
            };
        }

        /// <summary>
        /// For example, after a reconnect _deployedSiteConfig is null, so any non-null wanted
        /// config counts as out of sync.
        /// </summary>
        public bool OutOfSync => _siteConfig != _deployedSiteConfig;

        public string DriverName => "VPN driver daemon";

        public bool Connected => _communication.Connected;

        public void Connect()
        {
            _communication.Connect();
        }

        public void UnDeploy()
        {
            // The wanted config is cleared even when no request is sent, so a later OutOfSync
            // check does not redeploy it.
            _siteConfig = null;
            if (_deployedSiteConfig == null || !Connected)
            {
                return;
            }

            Log.Info("Undeploying sites from the VPN driver.");
            _communication.Request("undeploy");
            _deployedSiteConfig = null;
        }

        public void SynchronizeSiteConfig(SiteConfig siteConfig)
        {
            _siteConfig = siteConfig;
            // The same config, still deployed, is not sent again.
            if (!OutOfSync)
            {
                return;
            }

            Log.Info($"Deploying {siteConfig.Sites.Count} sites to the VPN driver.");
            _communication.Request("deploy", siteConfig);
            _deployedSiteConfig = siteConfig;
        }

        public void SetLogLevel(LogLevel logLevel)
        {
            // The level is sent as the enum member's name.
            _communication.Request("set-log-level", new { level = logLevel.ToString() });
        }

        public void EnableFIPSMode()
        {
            _communication.Request("enable-fips");
        }

        public void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites)
        {
            _communication.Request("gateway-disconnected", new { gateways = disconnectedSites });
        }

        public void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract)
        {
            // Sent as a notification, so there is no reply to wait for.
            _communication.Notify("control-channel", contract);
        }

        public void Dispose()
        {
            _communication.Dispose();
        }
    }
}
