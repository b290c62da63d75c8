/*
 * A site's identity, token and API versions, routing lists, gateways and key. All properties are
 * get-only and are set once by the constructor. The lists are stored by reference, so their
 * contents can still change. A default(SiteInfo) has null strings and null lists. ToString gives a
 * one-line summary for logging.
 */
using System.Collections.Generic;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
    public struct SiteInfo
    {
        public string Name { get; }

        public string ShortName { get; }

        public string Description { get; }

        public string Id { get; }

        public int TokenVersion { get; }

        public int ApiVersion { get; }

        public List<string> Routes { get; }

        public List<string> ExcludedRoutes { get; }

        public List<GatewayInfo> Gateways { get; }

        public string SpaKey { get; }

        public bool EntitlementBasedRouting { get; }

        public SiteInfo(string name, string shortName, string description, string id, int tokenVersion, int apiVersion, List<string> routes, List<string> excludedRoutes, List<GatewayInfo> gateways, string spaKey, bool entitlementBasedRouting)
        {
            Name = name;
            ShortName = shortName;
            Description = description;
            Id = id;
            TokenVersion = tokenVersion;
            ApiVersion = apiVersion;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            Gateways = gateways;
            SpaKey = spaKey;
            EntitlementBasedRouting = entitlementBasedRouting;
        }

        public override string ToString()
        {
            // ShortName, Description, Gateways and SpaKey are left out of this summary. Routes and
            // ExcludedRoutes are passed to ToArrayString without a null check here.
            return
                $"Name: {Name}, Id: {Id}, TokenVersion: {TokenVersion}, ApiVersion: {ApiVersion}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}, EntitlementBasedRouting: {EntitlementBasedRouting}";
        }
    }
}
