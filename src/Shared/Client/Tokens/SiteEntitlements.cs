/*
 * Orders sites and entitlements by Name using ordinal comparison, so sorted lists follow character
 * codes rather than culture rules.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts;
using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    public class SiteEntitlements : IComparable<SiteEntitlements>
    {
        public string Name { get; set; }
        public string ShortName { get; set; }
        public List<Entitlement> Entitlements { get; set; }

        public int CompareTo(SiteEntitlements siteEntitlement)
        {
            if (siteEntitlement == null)
            {
                // A null argument always sorts before this instance.
                return 1;
            }
            // Because the comparison is ordinal, "Zeta" sorts before "alpha", since uppercase
            // letters have lower codes; a null Name sorts before any non-null name.
            return string.Compare(Name, siteEntitlement.Name, StringComparison.Ordinal);
        }
    }

    public class Entitlement : IComparable<Entitlement>
    {
        public string Name { get; set; }
        public string DisplayName { get; set; }
        public List<EntitlementAction> Actions { get; set; }
        public List<string> Conditions { get; set; }
        public List<AppShortcutContract> AppShortcuts { get; set; }

        /// <summary>
        /// Uses the same ordinal-by-Name rule as SiteEntitlements.CompareTo, with null arguments
        /// sorting first.
        /// </summary>
        public int CompareTo(Entitlement entitlement)
        {
            if (entitlement == null)
            {
                return 1;
            }
            return string.Compare(Name, entitlement.Name, StringComparison.Ordinal);
        }
    }
}
