/*
 * Lets a user sign in with a username and password held in a Credentials object, which is copied
 * into the login contract together with the device details. Only the remember-me flag and the base
 * fields carry DataMember; the credentials and the RequireUiAction flag have neither DataMember
 * nor serializable fields, so they live only in memory. The login and provider handlers it creates
 * get this instance, so changes they make to Credentials or RequireUiAction are seen here.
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
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    [DataContract]
    public class CredentialProvider : IdentityProvider, IRememberMe
    {
        public override string AuthenticationFailureMessage => DisplayMessages.InvalidPassword;

        [DataMember(Name = "type")]
        public override string Type => "CredentialProvider";

        private bool _rememberMe;
        [DataMember(Name = "rememberMe")]
        public bool RememberMe {
            get => _rememberMe;
            set => _rememberMe = value;
        }

        [NonSerialized]
        private Credentials _credentials;
        public Credentials Credentials
        {
            get => _credentials;
            set => _credentials = value;
        }

        [NonSerialized]
        private bool _requireUIAction;

        /// <summary>
        /// Unlike the base class, whose setter ignores writes, this keeps whatever value a caller
        /// sets.
        /// </summary>
        public override bool RequireUiAction
        {
            get => _requireUIAction;
            set => _requireUIAction = value;
        }

        public CredentialProvider(
            string name,
            string displayName,
            bool rememberMe,
            Credentials credentials
        ) : base(name, displayName)
        {
            RememberMe = rememberMe;
            _credentials = credentials;
        }

        /// <summary>
        /// Credentials must be set, because Username and Password are read directly from it.
        /// </summary>
        public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
        {
            return new LoginContract
            {
                ProviderName = Name,
                Username = Credentials.Username,
                Password = Credentials.Password,
                DeviceId = deviceInfo.DeviceId,
                Platform = deviceInfo.Platform,
                Hostname = deviceInfo.MachineName,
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
            return new ConnectCredentialsLoginHandler(
                actionCenter,
                controllerLoginApi,
                secureStorage,
                settingsManager,
                loginData,
                this
            );
        }

        public override ProviderHandler CreateHandler(ProviderHandlerFactory factory)
        {
            return new CredentialHandler(this);
        }

        /// <summary>
        /// The key is Name and the username joined by a dash; for example, provider "vpn" and user
        /// "u1" give "vpn-u1".
        /// </summary>
        public override string CreateDistinguishedOnBoardingCookieKey()
        {
            return CreateDistinguishedOnBoardingCookieKey(Credentials.Username);
        }

        public override string ToString()
        {
            return $"RememberMe: {RememberMe}, Credentials: {Credentials}";
        }
    }
}
