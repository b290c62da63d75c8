/*
 * Holds untrusted claims in a mutable dictionary keyed by claim name. Claims are added or
 * overwritten by key. Reason claims are nested in a string dictionary stored under the "reason"
 * key. Two tokens are equal when their dictionary contents match, and the hash is built from the
 * keys alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Tokens
{
    public class UntrustedClaimsToken
    {
        private const string ReasonNamespaceName = "reason";

        public Dictionary<string, object> Plain { get; }

        public UntrustedClaimsToken()
        {
            Plain = new Dictionary<string, object>();
        }

        public UntrustedClaimsToken(Dictionary<string, object> plain)
        {
            // The given dictionary is kept by reference, not copied, so later changes through this
            // token are visible to whoever passed it in. A null dictionary is accepted here, but
            // AddClaim, RemoveClaim and Equals would then throw.
            Plain = plain;
        }

        public void AddClaim(string claim, object value)
        {
            // Indexer assignment overwrites an existing value for the same key rather than
            // throwing on a duplicate.
            Plain[claim] = value;
        }

        public void AddClaims(Dictionary<string, object> dict)
        {
            foreach (var claim in dict)
            {
                AddClaim(claim.Key, claim.Value);
            }
        }

        /// <summary>
        /// Adds a claim to the untrusted claims token that is namespaced as -> reason:{claimSuffix}:{value}
        /// </summary>
        /// <param name="claimSuffix">This will be the name of the second part of the claim</param>
        /// <param name="value">The claims value</param>
        public void AddReasonClaim(string claimSuffix, string value)
        {
            Log.Info("Reason for '" + claimSuffix + "' has been entered.");

            Dictionary<string, string> reasonClaims;
            // The existing entry is reused only if it is exactly a Dictionary<string, string>. Any
            // other value under "reason" is replaced by a new empty dictionary, and its old
            // entries are lost. Example: AddReasonClaim("x", "a") then AddReasonClaim("y", "b")
            // leaves reason holding {x: a, y: b}.
            if (Plain.ContainsKey(ReasonNamespaceName) && Plain[ReasonNamespaceName] is Dictionary<string, string>)
            {
                reasonClaims = (Dictionary<string, string>) Plain[ReasonNamespaceName]; 
            }
            else
            {
                reasonClaims = new Dictionary<string, string>();
                Plain[ReasonNamespaceName] = reasonClaims;
            }

            reasonClaims[claimSuffix] = value;
        }

        public void RemoveClaim(string claimName)
        {
            Plain.Remove(claimName);
        }

        public override string ToString()
        {
            return $"[UntrustedClaimsToken: Plain={Plain.ToArrayString()}]";
        }

        public override bool Equals(Object obj)
        {
            if (ReferenceEquals(null, obj))
            {
                return false;
            }

            var objAsToken = obj as UntrustedClaimsToken;
            return objAsToken != null && Equals(objAsToken);
        }

        protected bool Equals(UntrustedClaimsToken other)
        {
            // Equality is decided only by ContentEquals over the two Plain dictionaries.
            return other.Plain.ContentEquals(Plain);
        }

        public override int GetHashCode()
        {
            // Key hashes are XORed, so key order does not matter and values are ignored. A null
            // Plain hashes to 0.
            return Plain?.Keys.Aggregate(0, (hash, key) => hash ^ key.GetHashCode()) ?? 0;
        }
    }
}
