/*
 * Identity provider for SAML sign-in. Only the type name and the redirect URL are data members.
 * The SAML response token, the username and the identity provider page URL sit in fields that are
 * not serialized. SeeOther records the page URL and DiscardToken clears the token. Login goes
 * through a ConnectSamlLoginHandler built around this provider, and the provider handler is a
 * SamlHandler that is given the factory's AutoSaml flag.
 */
using System;
using System.Runtime.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    [DataContract]
    public class SamlProvider : IdentityProvider
    {
        public override string AuthenticationFailureMessage => DisplayMessages.SamlFailed;

        [DataMember(Name = "type")]
        public override string Type => "SamlProvider";

        /// <summary>
        /// The local assertion consumer URL the identity provider posts the SAML response to.
        /// </summary>
        [DataMember(Name = "redirectUrl")]
        public string RedirectUrl { get; }

        /// <summary>
        /// The SAML response received for the next sign-in.
        /// </summary>
        [NonSerialized]
        private string _token;
        /// <summary>
        /// Set by the constructor or later through this setter. CreateAuthenticationContract sends
        /// it as SAMLResponse, and DiscardToken sets it back to null.
        /// </summary>
        public string Token
        {
            get => _token;
            set => _token = value;
        }

        [NonSerialized]
        private string _username;
        /// <summary>
        /// The constructor does not set it, so it is null until assigned. The login contract,
        /// ToString and the on-boarding cookie key all read it.
        /// </summary>
        public string Username
        {
            get => _username;
            set => _username = value;
        }

        /// <summary>
        /// The identity provider page the controller redirected the sign-in to.
        /// </summary>
        [NonSerialized]
        private string _identityProviderUrl;
        public string IdentityProviderUrl => _identityProviderUrl;

        public SamlProvider(string name, string displayName, string token, string redirectUrl) : base(name, displayName)
        {
            _token = token;
            RedirectUrl = redirectUrl;
        }

        /// <summary>
        /// Only stores the URL for IdentityProviderUrl; nothing else happens here.
        /// </summary>
        public override void SeeOther(string url)
        {
            _identityProviderUrl = url;
        }

        public override void DiscardToken()
        {
            _token = null;
        }

        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            // Hostname comes from the device's MachineName. After DiscardToken, SAMLResponse is
            // sent as null.
            return new LoginContract
            {
                ProviderName = Name,
                Username = Username,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
                SAMLResponse = Token
            };
        }

        public override ILoginHandler CreateLoginHandler(
            IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData
        )
        {
            return new ConnectSamlLoginHandler(actionCenter, controllerLoginApi, providerHandlerFactory, loginData, this);
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory)
        {
            return new SamlHandler(this, factory.AutoSaml);
        }

        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return CreateDistinguishedOnBoardingCookieKey(Username);
        }

        public override string ToString()
        {
            // Prints only the redirect URL and the username, never the token or the identity
            // provider URL.
            return $"RedirectUrl: {RedirectUrl}, Username: {Username}";
        }
    }
}
