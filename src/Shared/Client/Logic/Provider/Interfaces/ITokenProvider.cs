/*
 * Declares the holder of the claims token, the entitlement tokens and the authorization data. It
 * keeps a TokenValidity state for each kind of token and raises events when either kind changes.
 * GetEntitlementToken gives one site's token.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public enum TokenValidity
    {
        Valid,
        Expiring,
        NeedsRefresh,
        Expired
    }

    public interface ITokenProvider
    {
        event EntitlementTokensUpdated OnEntitlementTokensUpdated;
        event ClaimsTokenUpdated OnClaimsTokenUpdated;

        TokenValidity EntitlementTokensValidity { get; set; }
        TokenValidity ClaimsTokenValidity { get; set; }
        ClaimsToken ClaimsToken { get; set; }
        AuthorizationData AuthorizationData { get; set; }

        void CleanUp();
        void UpdateTokenId(string tokenId, int timeLeft);
        EntitlementToken GetEntitlementToken(string site);
    }
}
