/*
 * Creates a SiteStatusProvider for a given login. It combines the controller URL and identity
 * provider from the LoginData with the token provider, certificate provider, controller API,
 * untrusted-claims handler and always-on flag captured at construction.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class SiteStatusProviderFactory 
    {
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;
        private readonly IUntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly bool _isAlwaysOnClient;
        public SiteStatusProviderFactory(ITokenProvider tokenProvider,
            ICertificateProvider certificateProvider,
            ControllerApi controllerApi,
            IUntrustedClaimsHandler untrustedClaimsHandler,
            bool isAlwaysOnClient)
        {
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _isAlwaysOnClient = isAlwaysOnClient;
        }

        /// <summary>
        /// Returns a new provider on each call. loginData must not be null, since its members are
        /// read directly. The always-on flag is the same for every provider made by one factory.
        /// </summary>
        public SiteStatusProvider Create(LoginData loginData)
            => new SiteStatusProvider(loginData.ControllerUrl, loginData.IdentityProvider, _tokenProvider, _certificateProvider, 
                                        _controllerApi, _untrustedClaimsHandler, _isAlwaysOnClient);
    }
}
