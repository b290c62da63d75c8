/*
 * Holds the current claims token and authorization data and tracks a validity state for each.
 * Assigning either property resets its validity and then raises its update event. UpdateTokenId
 * lowers validity when a token-id notice arrives, matching the claims token first and then the
 * entitlement tokens. For claims-token matches it also records a revocation time per id.
 */
using System;
using System.Collections.Generic;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    public class TokenProvider : ITokenProvider
    {
        public event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        public event ClaimsTokenUpdated OnClaimsTokenUpdated;

        public TokenValidity EntitlementTokensValidity { get; set; }
        public TokenValidity ClaimsTokenValidity { get; set; }

        private ClaimsToken _claimsToken;
        private AuthorizationData _authorizationData;

        private Dictionary<string, DateTime> RevocationTime { get; }

        public ClaimsToken ClaimsToken
        {
            get => _claimsToken;
            set
            {
                // Validity is set before the field and the event, so listeners see a consistent
                // state: null means Expired, anything else Valid.
                ClaimsTokenValidity = value == null ? TokenValidity.Expired : TokenValidity.Valid;
                _claimsToken = value;
                NotifyOnClaimsTokenUpdated(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get => _authorizationData;
            set
            {
                EntitlementTokensValidity = value == null ? TokenValidity.Expired : TokenValidity.Valid;
                _authorizationData = value;
                NotifyOnEntitlementTokensUpdated(value);
            }
        }

        public TokenProvider()
        {
            RevocationTime = new Dictionary<string, DateTime>();
        }

        /// <summary>
        /// Clearing through the setters marks both validities Expired and raises both events with
        /// null.
        /// </summary>
        public void CleanUp()
        {
            RevocationTime.Clear();
            ClaimsToken = null;
            AuthorizationData = null;
        }

        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            Log.Debug($"TokenId '{tokenId}'");
            // Zero means Expired; any other value, negative included, means Expiring.
            var validity = timeLeft == 0 ? TokenValidity.Expired : TokenValidity.Expiring;
            // Dereferences ClaimsToken and AuthorizationData, so both must be set before calling.
            // A claims match lowers both validities: timeLeft 300 makes both Expiring and records
            // now plus five minutes.
            if (CheckIfTokenIdMatchClaimsToken(tokenId))
            {
                StoreRevocationTime(tokenId, timeLeft);
                ClaimsTokenValidity = validity;
                EntitlementTokensValidity = validity;
            }
            else if (CheckIfTokenIdMatchEntitlementToken(tokenId))
            {
                EntitlementTokensValidity = validity;
            }
            else
            {
                Log.Warn($"Got TokenId that didn't match ClaimsToken or EntitlementToken '{tokenId}'");
            }
        }

        public EntitlementToken GetEntitlementToken(string site)
        {
            // Returns the first token whose site name matches, or null when none does.
            return AuthorizationData.Tokens.Find(
                token => token.SiteInfo.Name == site);
        }

        private void StoreRevocationTime(string tokenId, int time)
        {
            // Locks the dictionary itself; only the first time seen per id is kept, so later
            // notices do not move it, and it uses local time.
            lock (RevocationTime)
            {
                if (!RevocationTime.ContainsKey(tokenId))
                {
                    var dt = DateTime.Now + TimeSpan.FromSeconds(time);
                    RevocationTime.Add(tokenId, dt);
                }
            }
        }

        private bool CheckIfTokenIdMatchClaimsToken(string tokenId)
        {
            Log.Debug($"Incoming tokenId '{tokenId}', current claimsTokenId '{ClaimsToken.Info.TokenId}'");
            if (ClaimsToken.Info.TokenId == tokenId)
            {
                return true;
            }
            return false;
        }

        private bool CheckIfTokenIdMatchEntitlementToken(string tokenId)
        {
            foreach (var entitlementToken in AuthorizationData.Tokens)
            {
                Log.Debug($"Incoming TokenId '{tokenId}', current entitlementTokenId '{entitlementToken.TokenInfo.TokenId}'");
                if (entitlementToken.TokenInfo.TokenId == tokenId)
                {
                    return true;
                }
            }
            return false;
        }
        
        private void NotifyOnClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            OnClaimsTokenUpdated?.Invoke(claimsToken);
        }

        private void NotifyOnEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            OnEntitlementTokensUpdated?.Invoke(authorizationData);
        }
    }
}
