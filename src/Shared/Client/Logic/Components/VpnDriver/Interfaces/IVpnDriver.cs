/*
 * VPN driver contract: connect, undeploy, sync site config, set the log level, enable FIPS mode
 * and report disconnected gateways. Status and errors arrive through OnSiteStatusChanged and
 * OnError. It also carries control channel messaging from IVpnDriverControlChannelCommunication
 * and is IDisposable.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// Passes the sites along with the IPv4 and IPv6 addresses as strings.
    /// </summary>
    public delegate void OnSiteStatusChangedDelegate(Sites.Types.Sites sites, string ip4, string ip6);

    /// <summary>
    /// Passes a VpnDriverError code and a message.
    /// </summary>
    public delegate void OnErrorDelegate(VpnDriverError code, string message);

    public interface IVpnDriver : IDisposable, IVpnDriverControlChannelCommunication
    {
        event OnSiteStatusChangedDelegate OnSiteStatusChanged;

        event OnErrorDelegate OnError;

        bool OutOfSync { get; }

        string DriverName { get; }

        void Connect();

        void UnDeploy();

        void SynchronizeSiteConfig(SiteConfig siteConfig);

        void SetLogLevel(LogLevel logLevel);

        void EnableFIPSMode();

        void GatewayDisconnected(List<DisconnectedGateway> disconnectedSites);
    }
}
