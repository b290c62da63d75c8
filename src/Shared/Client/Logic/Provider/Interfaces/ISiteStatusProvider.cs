/*
 * Declares the client's source of site state. It offers events for site configuration updates, for
 * Vpnd connects and disconnects carrying a site id, and for FIPS changes, along with the current
 * configuration, sites and FIPS flag. Disconnected gateways are added with AddDisconnectedSites
 * and handed back by PopDisconnectedSites.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void SiteConfigUpdated(SiteConfig siteConfig);
    public delegate void VpndConnectedDelegate(string siteId);
    public delegate void VpndDisconnectedDelegate(string siteId);

    public interface ISiteStatusProvider
    {
        event SiteConfigUpdated OnSiteConfigUpdated;
        event VpndDisconnectedDelegate OnVpndDisconnected;
        event VpndConnectedDelegate OnVpndConnected;
        event FipsEnabledUpdated OnFipsEnabledUpdated;

        bool FipsEnabled { get; }
        SiteConfig SiteConfig { get; }
        Sites Sites { get; set; }

        void AddDisconnectedSites(DisconnectedGateway disconnectedGateway);
        List<DisconnectedGateway> PopDisconnectedSites();
        void UpdateSiteConfig();
    }
}
