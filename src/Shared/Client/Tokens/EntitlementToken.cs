/*
 * Pairs a raw entitlement token with its parsed details, the site it belongs to and that site's
 * entitlements. The class keeps default reference equality, and AuthorizationData relies on that
 * when it compares token lists.
 */
using System;

namespace Shared.Client.Tokens
{
    public class EntitlementToken
    {
        public EntitlementToken(string rawToken, EntitlementTokenInfo tokenInfo, SiteInfo siteInfo, SiteEntitlements siteEntitlements)
        {
            Raw = rawToken;
            TokenInfo = tokenInfo;
            SiteInfo = siteInfo;
            SiteEntitlements = siteEntitlements;
        }

        public string Raw { get; }
        public EntitlementTokenInfo TokenInfo { get; }
        public SiteInfo SiteInfo { get; }
        public SiteEntitlements SiteEntitlements { get; }

        public override string ToString()
        {
            // Each nested value prints through its own ToString; SiteEntitlements declares no
            // override, so it prints its type name.
            return $"RawToken: {Raw}, TokenInfo: {TokenInfo}, SiteInfo: {SiteInfo}, SiteEntitlements: {SiteEntitlements}";
        }
    }

    /// <summary>
    /// Parsed token details; the constructor's expires argument becomes ExpirationTime.
    /// </summary>
    public struct EntitlementTokenInfo
    {
        public string TokenId { get; }
        public string AllocatedIpv4 { get; }
        public string AllocatedIpv6 { get; }
        public DateTime ExpirationTime { get; }

        public EntitlementTokenInfo(string tokenId, string allocatedIpv4, string allocatedIpv6, DateTime expires)
        {
            TokenId = tokenId;
            AllocatedIpv4 = allocatedIpv4;
            AllocatedIpv6 = allocatedIpv6;
            ExpirationTime = expires;
        }

        public override string ToString()
        {
            return $"TokenId: {TokenId}, AllocatedIpv4: {AllocatedIpv4}, AllocatedIpv6: {AllocatedIpv6}, ExpirationTime: {ExpirationTime}";
        }
    }
}
