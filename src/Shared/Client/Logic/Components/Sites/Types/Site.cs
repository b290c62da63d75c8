/*
 * Describes a site as serializable data, with readonly fields set once by the constructor: names,
 * the Ip4 and Ip6 strings, gateways, routing settings and a SpaConfigWithMode value. Equality
 * compares every field, and compares lists element by element in order. The hash code uses Name
 * alone, which stays consistent with Equals because equal sites share a name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Shared.Client.Spa;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Sites.Types
{
    using Gateway = Shared.Client.Logic.Components.Gateway.Types.Gateway;

    /// <summary>
    /// A site as the VPN driver deploys it.
    /// </summary>
    [DataContract]
    public class Site
    {
        [DataMember(Name = "name")] public readonly string Name;

        [DataMember(Name = "shortName")] public readonly string ShortName;

        /// <summary>
        /// Ip4 and Ip6 are left out of the serialized output when null.
        /// </summary>
        [DataMember(Name = "ip4", EmitDefaultValue = false)] public readonly string Ip4;

        [DataMember(Name = "ip6", EmitDefaultValue = false)] public readonly string Ip6;

        [DataMember(Name = "gateways")] public readonly List<Gateway> Gateways;

        [DataMember(Name = "entitlementBasedRouting")] public readonly bool EntitlementBasedRouting;

        [DataMember(Name = "routes")] public readonly List<string> Routes;

        [DataMember(Name = "excludedRoutes")] public readonly List<string> ExcludedRoutes;

        [DataMember(Name = "spaConfigWithMode")] public readonly SpaConfigWithMode SpaConfigWithMode;

        /// <summary>
        /// Stores each argument as given. Lists are kept by reference, not copied, so later changes
        /// to a passed list show through this site.
        /// </summary>
        public Site(string name, string shortName, string ip4, string ip6, List<Gateway> gateways, bool entitlementBasedRouting,
            List<string> routes, List<string> excludedRoutes, SpaConfigWithMode spaConfigWithMode)
        {
            Name = name;
            ShortName = shortName;
            Ip4 = ip4;
            Ip6 = ip6;
            Gateways = gateways;
            EntitlementBasedRouting = entitlementBasedRouting;
            Routes = routes;
            ExcludedRoutes = excludedRoutes;
            SpaConfigWithMode = spaConfigWithMode;
        }

        public override string ToString()
        {
            // SpaConfigWithMode is not part of this text.
            return $"Name: {Name}, ShortName: {ShortName}, Ip4: {Ip4}, Ip6: {Ip6}, Gateways: {Gateways.ToArrayString()}, "
                   + $"EntitlementBasedRouting: {EntitlementBasedRouting}, Routes: {Routes.ToArrayString()}, ExcludedRoutes: {ExcludedRoutes.ToArrayString()}";
        }

        public override bool Equals(object obj)
        {
            // SequenceEqual compares in order, so the same routes in another order make two sites
            // unequal. It throws ArgumentNullException when a list on either side is null, so all
            // three lists must be non-null. SpaConfigWithMode goes through static object.Equals,
            // which accepts null on either side.
            return obj is Site other && Name == other.Name && ShortName == other.ShortName && Ip4 == other.Ip4 && Ip6 == other.Ip6
                   && Gateways.SequenceEqual(other.Gateways) && EntitlementBasedRouting == other.EntitlementBasedRouting
                   && Routes.SequenceEqual(other.Routes) && ExcludedRoutes.SequenceEqual(other.ExcludedRoutes)
                   && Equals(SpaConfigWithMode, other.SpaConfigWithMode);
        }

        public override int GetHashCode()
        {
            // Hashes Name only; a null name gives 0.
            return Name != null ? Name.GetHashCode() : 0;
        }
    }
}
