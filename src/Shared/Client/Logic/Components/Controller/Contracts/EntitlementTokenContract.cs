/*
 * Holds the shapes of a site's entitlement data: site information with its gateways, routing and
 * entitlement token string, the entitlement token's own fields, and the entitlement, allocated
 * address and routing parts nested inside them. SiteInfoContract keeps the token as a plain string
 * in EntitlementToken, while EntitlementTokenContract lays out the fields of a token, such as
 * issue and expiry times, gateway ids and the claims token id. Members are not marked required, so
 * any member absent from a response stays at its default.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    [DataContract]
    public class SiteInfoContract
    {
        [DataMember(Name = "tokenVersion")]
        public int TokenVersion { get; set; }
        [DataMember(Name = "apiVersion")]
        public int ApiVersion { get; set; }
        /// <summary>
        /// Property and wire names differ here: the key id maps to SiteId and the key name maps to
        /// SiteName.
        /// </summary>
        [DataMember(Name = "id")]
        public string SiteId { get; set; }
        [DataMember(Name = "name")]
        public string SiteName { get; set; }
        [DataMember(Name = "shortName")]
        public string ShortName { get; set; }
        [DataMember(Name = "description")]
        public string Description { get; set; }
        [DataMember(Name = "spaKey")]
        public string SpaKey { get; set; }
        [DataMember(Name = "vpnProtocol")]
        public string VpnProtocol { get; set; }
        /// <summary>
        /// A site can list several gateways, and its routing is kept as a separate nested object.
        /// </summary>
        [DataMember(Name = "gateways")]
        public List<GatewayContract> Gateways { get; set; }
        [DataMember(Name = "routing")]
        public RoutingContract Routing { get; set; }
        [DataMember(Name = "entitlementToken")]
        public string EntitlementToken { get; set; }
    }

    [DataContract]
    public class EntitlementTokenContract
    {
        [DataMember(Name = "tokenId")]
        public string TokenId { get; set; }
        /// <summary>
        /// Issued and Expires are plain strings and are not parsed into dates.
        /// </summary>
        [DataMember(Name = "issued")]
        public string Issued { get; set; }
        [DataMember(Name = "expires")]
        public string Expires { get; set; }
        [DataMember(Name = "claimsTokenId")]
        public string ClaimsTokenId { get; set; }
        [DataMember(Name = "allocatedIp")]
        public AllocatedIpContract AllocatedIp { get; set; }
        /// <summary>
        /// Gateways are referenced by id strings here, not by embedded gateway objects.
        /// </summary>
        [DataMember(Name = "gatewayIds")]
        public List<string> GatewayIds { get; set; }
        [DataMember(Name = "entitlements")]
        public List<EntitlementContract> Entitlements { get; set; }
        /// <summary>
        /// Entitlement scripts arrive as one string, not as a list.
        /// </summary>
        [DataMember(Name = "entitlementScripts")]
        public string EntitlementScripts { get; set; }

        // Strictly for serialization
        public EntitlementTokenContract()
        {
        }
    }

    [DataContract]
    public class EntitlementContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }
        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }
        /// <summary>
        /// Conditions are opaque strings that are never evaluated here.
        /// </summary>
        [DataMember(Name = "conditions")]
        public List<string> Conditions { get; set; }
        [DataMember(Name = "actions")]
        public List<ActionContract> Actions { get; set; }
        /// <summary>
        /// A single shortcut and a list of shortcuts are separate members, so a response may carry
        /// either, both or neither.
        /// </summary>
        [DataMember(Name = "appShortcut")]
        public AppShortcutContract AppShortcut { get; set; }
        [DataMember(Name = "appShortcuts")]
        public List<AppShortcutContract> AppShortcuts { get; set; }
    }

    public class AllocatedIpContract
    {
        /// <summary>
        /// Each IP version has its own string, V4 and V6.
        /// </summary>
        [DataMember(Name = "v4")]
        public string V4 { get; set; }
        [DataMember(Name = "v6")]
        public string V6 { get; set; }
    }

    [DataContract]
    public class RoutingContract
    {
        /// <summary>
        /// Routes and excluded routes are kept as strings, and their format is not checked in this
        /// type.
        /// </summary>
        [DataMember(Name = "routes")]
        public List<string> Routes { get; set; }
        /// <summary>
        /// A flag that sits alongside the route lists.
        /// </summary>
        [DataMember(Name = "entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
        [DataMember(Name = "excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }
    }
}
