/*
 * Holds the result of an authorization: entitlement tokens, per-site entitlements, ringfence rules
 * and a few client settings, all fixed at construction. Equality looks only at the entitlement
 * tokens, so two instances with the same tokens compare equal even if their rules, update URL or
 * message differ. The hash code uses just the token count to stay consistent with that rule.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Extensions;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Authorization contract models the AuthorizationResponseContract, but it also contains extra information or parameters provided by the system.
    /// </summary>
    public class AuthorizationData
    {
        public AuthorizationData(List<EntitlementToken> tokens, List<SiteEntitlements> siteEntitlements, List<RingfenceRuleContract> ringfenceRules, 
                                 bool tamperProofing, string clientUpdateUrl, string messageOfTheDay)
        {
            Tokens = tokens;
            SiteEntitlements = siteEntitlements;
            RingfenceRules = ringfenceRules;
            TamperProofing = tamperProofing;
            ClientUpdateUrl = clientUpdateUrl;
            MessageOfTheDay = messageOfTheDay;
        }

        public List<EntitlementToken> Tokens { get; }
        public List<SiteEntitlements> SiteEntitlements { get; }
        public List<RingfenceRuleContract> RingfenceRules { get; }

        public bool TamperProofing { get; }

        public string ClientUpdateUrl { get; }

        public string MessageOfTheDay { get; }

        public override string ToString()
        {
            // SiteEntitlements is not included in this text.
            return $"[EntitlementTokens: '{Tokens.ToArrayString()}'], RingfenceRules: {RingfenceRules.ToArrayString()}, " +
                   $"TamperProofing: {TamperProofing}, ClientUpdateUrl: {ClientUpdateUrl}, MessageOfTheDay: {MessageOfTheDay}";
        }

        /// <summary>
        /// Two nulls compare equal and one null compares unequal; otherwise the token comparison in
        /// Equals decides.
        /// </summary>
        public static bool operator ==(AuthorizationData a, AuthorizationData b)
        {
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

        public static bool operator !=(AuthorizationData a, AuthorizationData b)
        {
            return !(a == b);
        }

        protected bool Equals(AuthorizationData other)
        {
            // The counts must match and every token here must be found in the other list, so order
            // is ignored. EntitlementToken does not override Equals, so Contains matches token
            // instances by reference.
            return Tokens.Count == other.Tokens.Count && Tokens.All(other.Tokens.Contains);
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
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

            return Equals((AuthorizationData)obj);
        }

        public override int GetHashCode()
        {
            // Only the count is hashed, so equal instances always share a hash; a null Tokens list
            // hashes to 0.
            return Tokens?.Count ?? 0;
        }
    }
}
