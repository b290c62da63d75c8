/*
 * Exposes the current untrusted claims token and its update event. Also declares delegates for
 * claims token, entitlement token and FIPS updates.
 */
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void ClaimsTokenUpdated(ClaimsToken claimsToken);
    /// <summary>
    /// Passes AuthorizationData, the type IControllerFetcher.Authorize returns.
    /// </summary>
    public delegate void EntitlementTokensUpdated(AuthorizationData authorizationData);
    public delegate void FipsEnabledUpdated();
    public delegate void UntrustedClaimsTokenUpdated(UntrustedClaimsToken untrustedClaimsToken);

    public interface IUntrustedClaimsTokenConsumer
    {
        event UntrustedClaimsTokenUpdated OnUntrustedClaimsTokenUpdated;
        UntrustedClaimsToken UntrustedClaimsToken { get; }
    }
}
