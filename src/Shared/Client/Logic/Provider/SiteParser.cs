/*
 * Builds a Site from one entitlement token by copying its site details and allocated addresses and
 * mapping each gateway entry to a Gateway.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider
{
    public static class SiteParser
    {
        public static Site CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
        {
            var name = entitlementToken.SiteInfo.Name;
            var shortName = entitlementToken.SiteInfo.ShortName;
            // Missing route lists become empty lists, so the Site always receives non-null routes
            // and excluded routes.
            var routes = entitlementToken.SiteInfo.Routes ?? new List<string>();
            var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes ?? new List<string>();
            var assignedIpV4 = entitlementToken.TokenInfo.AllocatedIpv4;
            var assignedIpV6 = entitlementToken.TokenInfo.AllocatedIpv6;
            var gateways = entitlementToken.SiteInfo.Gateways
                .Select(gatewayInfo =>
                    new Gateway(gatewayInfo.Name, gatewayInfo.VpndUrl, gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
            
            return new Site(name, shortName, assignedIpV4, assignedIpV6, gateways, entitlementToken.SiteInfo.EntitlementBasedRouting, routes, excludedRoutes, spaConfigWithMode);
        }
    }
}
