/*
 * Control channel client. BeginLogin and BeginUpdateTokens each take the claims, untrusted claims
 * and entitlement tokens, and return an IControlChannelRequestHandler whose GetResult and
 * ResultCollected give the outcome. Connection reports link state, and the events come from
 * IControlChannelEvents.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Disconnected is 0, so it is the default.
    /// </summary>
    public enum Connection
    {
        Disconnected,
        Connected
    }

    public interface IControlChannelClient : IControlChannelEvents, IDisposable
    {
        IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);
        IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken, EntitlementToken entitlementToken);
        Connection Connection { get; }
    }
}
