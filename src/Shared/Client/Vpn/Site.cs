/*
 * View model for a site, built from SiteInfo, with mutable display and connection state. It has
 * two equality rules: the == and != operators compare Connected, Name and EntitlementCount, while
 * Equals and GetHashCode also include ShortName. Description and Gateway take part in neither.
 */
using Shared.Client.Logic.Components.Sites.Types;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Vpn
{
    public class Site
    {
        public string Name { get; }
        public string ShortName { get; set; }
        public string Description { get; set; }
        public string Gateway { get; set; }
        public bool Connected { get; set; }
        public int EntitlementCount { get; set; }

        public Site(SiteInfo siteInfo)
        {
            // Name comes from SiteId and cannot change later; ShortName, Description, Connected
            // and EntitlementCount start at their defaults.
            Name = siteInfo.SiteId;
            Gateway = siteInfo.GatewayName;
        }

        public static bool AreSitesEqual(IReadOnlyList<Site> a, IReadOnlyList<Site> b)
        {
            // SequenceEqual uses the default comparer, so it calls Equals (which includes
            // ShortName). It needs the same order in both lists and throws ArgumentNullException
            // if either list is null.
            return a.SequenceEqual(b);
        }

        public static bool operator ==(Site a, Site b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if (ReferenceEquals(a, null) || ReferenceEquals(b, null))
            {
                return false;
            }

            return a.Connected == b.Connected &&
                    a.Name == b.Name &&
                    a.EntitlementCount == b.EntitlementCount;
        }


        public static bool operator !=(Site a, Site b)
        {
            return !(a == b);
        }

        protected bool Equals(Site other)
        {
            return Name == other.Name && 
                   ShortName == other.ShortName && 
                   Connected == other.Connected && 
                   EntitlementCount == other.EntitlementCount;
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

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((Site)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Built from the same four members as Equals, so equal sites always hash alike;
                // unchecked lets the multiplication wrap instead of throwing.
                var hashCode = (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (ShortName != null ? ShortName.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Connected.GetHashCode());
                hashCode = (hashCode * 397) ^ (EntitlementCount);
                return hashCode;
            }
        }
    }
}
