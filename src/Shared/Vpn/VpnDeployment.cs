/*
 * Deployment of sites and DNS settings where equality means identical JSON. Two deployments are
 * equal when Serializer writes the same text for both, and the hash is that text's hash.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// The driver-side reading of the site configuration the client deploys.
    /// </summary>
    [DataContract]
    public class VpnDeployment
    {
        /// <summary>
        /// Starts as an empty list, while both DNS lists start as null.
        /// </summary>
        [DataMember(Name = "sites")] public List<VpnSite> Sites { get; set; } = new List<VpnSite>();
        [DataMember(Name = "dns-servers")] public List<string> DnsServers { get; set; }
        [DataMember(Name = "dns-search-domains")] public List<string> SearchDomains { get; set; }

        public override bool Equals(object obj)
        {
            // Sensitive to order: the same sites in another order give different JSON and so are
            // not equal.
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
