/*
 * Serializable site configuration, with each field mapped to a key by its DataMember name. The
 * constructors give every list except RingfenceRules an empty value and set fixed defaults for Id
 * and the certificate strings. Equality compares field values, with lists compared element by
 * element in order. The == and != operators, Equals and GetHashCode agree, so equal configs share
 * a hash. ToString masks the client certificate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Logic.Provider.Contracts;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types
{
    [DataContract]
    public class SiteConfig
    {
        [DataMember(Name = "clientp12")] public string ClientCertificateP12;

        [DataMember(Name = "cacert")] public string CaCert;

        [DataMember(Name = "sites")] public readonly List<Site> Sites;

        [DataMember(Name = "id")] public readonly string Id;

        [DataMember(Name = "dns-servers")] public List<string> DnsServers;
        
        [DataMember(Name = "dns-search-domains")] public List<string> DnsSearchDomains;
        
        [DataMember(Name = "controllers")] public List<string> Controllers;

        [DataMember(Name = "block-local-dns")] public bool BlockLocalDnsRequests;

        [DataMember(Name = "ringfence-rules")] public List<RingfenceContract> RingfenceRules;

        [DataMember(Name = "verify-firewall")] public bool VerifyFirewall;

        [DataMember(Name = "verify-routes")] public bool VerifyRoutes;

        /// <summary>
        /// EmitDefaultValue false leaves this key out of serialized output when Background is
        /// false.
        /// </summary>
        [DataMember(Name = "background", EmitDefaultValue = false)] public bool Background;

        public SiteConfig() : this(new List<Site>())
        {
        }

        public SiteConfig(List<Site> sites)
        {
            Id = "staticid";
            // The certificate strings start empty rather than null.
            ClientCertificateP12 = "";
            CaCert = "";

            // The given list is stored without copying, so later changes to it show through Sites.
            Sites = sites;
            DnsServers = new List<string>();
            DnsSearchDomains = new List<string>();
            Controllers = new List<string>();
        }

        public override string ToString()
        {
            return $"ClientCertificateP12: *, CaCert: {CaCert}, Sites: {Sites.ToArrayString()}, Id: {Id}, DnsServers: {DnsServers.ToArrayString()}, "
                   + $"DnsSearchDomains: {DnsSearchDomains.ToArrayString()}, Controllers: {Controllers.ToArrayString()}, BlockLocalDnsRequests: {BlockLocalDnsRequests}, "
                   + $"RingfenceRules: {RingfenceRules.ToArrayString()}, VerifyFirewall: {VerifyFirewall}, VerifyRoutes: {VerifyRoutes}";
        }

        public static bool operator ==(SiteConfig a, SiteConfig b)
        {
            // ReferenceEquals is used so the null checks don't call this operator again. Two nulls
            // compare equal; a single null does not.
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }

            return a.Equals(b);
        }

        public static bool operator !=(SiteConfig a, SiteConfig b)
        {
            return !(a == b);
        }

        protected bool Equals(SiteConfig other)
        {
            // Lists must match in order, so the same sites in a different order make two configs
            // unequal. Background takes no part here or in GetHashCode.
            return BlockLocalDnsRequests.Equals(other.BlockLocalDnsRequests) && RingfenceRules.ContentEquals(other.RingfenceRules) &&
                   ClientCertificateP12 == other.ClientCertificateP12 &&
                   CaCert == other.CaCert &&
                   Sites.SequenceEqual(other.Sites) &&
                   Id == other.Id &&
                   DnsServers.SequenceEqual(other.DnsServers) &&
                   DnsSearchDomains.SequenceEqual(other.DnsSearchDomains) &&
                   Controllers.SequenceEqual(other.Controllers) &&
                   VerifyFirewall.Equals(other.VerifyFirewall) &&
                   VerifyRoutes.Equals(other.VerifyRoutes)
                ;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // The types must match exactly, so an instance of a derived type never equals a plain
            // SiteConfig.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((SiteConfig) obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-xor wrap on overflow instead of throwing.
            unchecked
            {
                int hashCode = (ClientCertificateP12 != null ? ClientCertificateP12.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (CaCert != null ? CaCert.GetHashCode() : 0);
                // Lists add only their Count, which keeps the hash consistent with element-wise
                // Equals. For example, sites [A, B] and [C, D] add the same term, and Equals tells
                // them apart.
                hashCode = (hashCode * 397) ^ (Sites != null ? Sites.Count : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (DnsServers != null ? DnsServers.Count : 0);
                hashCode = (hashCode * 397) ^ (DnsSearchDomains != null ? DnsSearchDomains.Count : 0);
                hashCode = (hashCode * 397) ^ (Controllers != null ? Controllers.Count : 0);
                hashCode = (hashCode * 397) ^ BlockLocalDnsRequests.GetHashCode();
                hashCode = (hashCode * 397) ^ (RingfenceRules != null ? RingfenceRules.Count : 0);
                hashCode = (hashCode * 397) ^ VerifyFirewall.GetHashCode();
                hashCode = (hashCode * 397) ^ VerifyRoutes.GetHashCode();
                return hashCode;
            }
        }
    }
}
