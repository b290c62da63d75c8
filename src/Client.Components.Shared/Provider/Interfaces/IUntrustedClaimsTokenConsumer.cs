using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    public delegate void ClaimsTokenUpdated(ClaimsToken claimsToken);
    public delegate void EntitlementTokensUpdated(AuthorizationData authorizationData);
    public delegate void FipsEnabledUpdated();
}
