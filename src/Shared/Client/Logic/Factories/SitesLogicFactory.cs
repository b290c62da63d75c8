/*
 * Builds a SitesLogic for a session. Each Create call wraps the shared VPN driver in a fresh
 * VpnDriverTextCommunicationFactory. It then builds a GatewayLogicFactory from that, the shared
 * timeouts, token provider, claims handler and certificate provider, plus the per-call site status
 * provider and remedy consumer. That factory goes to SitesLogic together with the gateway logout
 * timeout.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class SitesLogicFactory
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        /// <summary>
        /// Typed as the concrete UntrustedClaimsHandler. LogicFactory passes the same instance it
        /// also gives to the controller API.
        /// </summary>
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(IVpnDriver vpnDriver, TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler, ICertificateProvider certificateProvider)
        {
            _vpnDriver = vpnDriver;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _certificateProvider = certificateProvider;
        }

        public SitesLogic Create(ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            // A new communication factory is created on each call, so separate SitesLogic
            // instances share the driver but not this wrapper.
            var communicationFactory = new VpnDriverTextCommunicationFactory(_vpnDriver);
            var gatewayLogicFactory = new GatewayLogicFactory(communicationFactory,
                _timeoutSettings, _tokenProvider, _untrustedClaimsHandler, _certificateProvider, siteStatusProvider, remedyConsumer);
            return new SitesLogic(gatewayLogicFactory, _timeoutSettings.GatewayLogoutTimeout);
        }
    }
}
