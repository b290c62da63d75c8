/*
 * Base for every sign-in method: it holds the provider name and display name and carries a type
 * string for serialization. Each subclass must supply a login contract, a login handler, a
 * provider handler, a failure message and an onboarding cookie key. Two static factories produce
 * instances: one picks a fresh subclass from a controller's provider type string, and the other
 * restores a stored provider from bytes. Subclasses override RequireUiAction, SeeOther and
 * DiscardToken only when they need more than the base's no-ops.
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
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders
{
    [Serializable]
    [DataContract]
    public abstract class IdentityProvider
    {
        public abstract string AuthenticationFailureMessage { get; }

        [DataMember(Name = "type")]
        public virtual string Type => "";

        [DataMember(Name = "name")]
        public string Name { get; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; }

        protected IdentityProvider(string name, string displayName)
        {
            Name = name;
            DisplayName = displayName;
        }

        /// <summary>
        /// Matching ignores case because the type is lowercased first, so "LDAP" and "ldap" both
        /// give a CredentialProvider with empty credentials and remember-me off; type must not be
        /// null. Unknown types log a warning and return null, so callers must handle a null
        /// provider.
        /// </summary>
        public static IdentityProvider CreateDefaultProviderFromType(string name, string displayName, string type, string redirectUrl)
        {
            var normalizedType = type.ToLower();
            switch (normalizedType)
            {
                case "radius":
                case "localdatabase":
                case "ldap":
                case "credentials":
                    return new CredentialProvider(name, displayName, false, new Credentials());
                case "saml":
                    return new SamlProvider(name, displayName, null, redirectUrl);
                case "ldapcertificate":
                case "certificate":
                    return new CertificateProvider(name, displayName);
                default:
                    Log.Warn($"Unimplemented provider: {type}");
                    return null;
            }
        }
        
        /// <summary>
        /// Used by subclasses to build their onboarding cookie key from Name plus a user-specific
        /// part.
        /// </summary>
        public string CreateDistinguishedOnBoardingCookieKey(string username)
        {
            return $"{Name}-{username}";
        }

        /// <summary>
        /// Null input gives null, and any exception from deserialization is logged and turned into
        /// null rather than thrown.
        /// </summary>
        public static IdentityProvider ParseIdentityProvider(byte[] bytes)
        {
            try
            {
                return bytes == null
                    ? null
                    : new IdentityProviderSerializer().Deserialize(bytes)
                    ;
            }
            catch (Exception)
            {
                Log.Error("Could not parse selected provider");
                return null;
            }
        }

        /// <summary>
        /// Base providers never need UI input; the empty setter lets subclasses such as
        /// CredentialProvider make the value writable.
        /// </summary>
        public virtual bool RequireUiAction
        {
            get => false;
            set { }
        }

        /**
         * Action taken when the Agent receives a see-other response containing a new url.
         */
        public virtual void SeeOther(string url) {}

        /**
         * Action taken when retrieving a new agent token from the Controller.
         */
        public virtual void DiscardToken() {}

        public abstract LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo);

        public abstract ILoginHandler CreateLoginHandler(
            IActionCenterProvider actionCenter,
            IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory,
            ISettingsManager settingsManager,
            ISecureStorage secureStorage,
            LoginData loginData
        );

        public abstract ProviderHandler CreateHandler(ProviderHandlerFactory factory);

        public abstract string CreateDistinguishedOnBoardingCookieKey();
    }
}
