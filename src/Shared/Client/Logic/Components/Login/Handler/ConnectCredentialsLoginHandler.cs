/*
 * Runs username and password login. DefaultActionData fills the action with the provider's
 * remember-me flag and any credentials in secure storage. HandleInput builds Credentials, sets
 * them on the credential provider and calls the base Login. After a successful login or an
 * on-boarding OTP response, StoreSettings saves the remember-me choice and then stores or removes
 * the credentials; in service mode nothing is saved. Errors from Login are put on the action, and
 * RequestNewInput asks the user again.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly ISecureStorage _secureStorage;
        private readonly ISettingsManager _settingsManager;
        private readonly CredentialProvider _provider;

        public ConnectCredentialsLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISecureStorage secureStorage, ISettingsManager settingsManager, LoginData loginData, CredentialProvider provider)
            : base(actionCenter, controllerLoginApi, loginData)
        {
            _actionCenter = actionCenter;
            _provider = provider;
            _secureStorage = secureStorage;
            _settingsManager = settingsManager;
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            action.RememberMe = _provider.RememberMe;

            var credentials = _secureStorage.FetchCredentials();
            action.Username = credentials?.Username;
            action.Password = credentials?.Password;

            // LoginLogic sets this flag on LoginData: false when _isPlap is set, otherwise the
            // inverse of the remove-credentials-on-logout flag.
            action.UseStoredCredentials = LoginData.UseStoredCredentials;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Service mode always allows auto-login. Otherwise the caller must allow it and
            // remember-me must be set on the provider.
            return _settingsManager.IsService || (allowAutoLogin && _provider.RememberMe);
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }

        protected override void HandleInput(CredentialsLoginAction action)
        {
            var username = action.Username;
            var password = action.Password;

            // A username is always required, but the password may be empty when stored credentials
            // will be used. For example, UseStoredCredentials true with username "a" and an empty
            // password passes; false with an empty password fails.
            if (string.IsNullOrEmpty(username) || (!action.UseStoredCredentials && string.IsNullOrEmpty(password)))
            {
                Log.Debug("No credentials provided.");
                action.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
                RequestNewInput(action);
                return;
            }

            // With stored credentials the typed password is ignored and the stored one is read
            // again. If storage holds nothing, the password is null.
            var realPassword = action.UseStoredCredentials ? _secureStorage.FetchCredentials()?.Password : password;
            var credentials = new Credentials(username, realPassword);
            _provider.Credentials = credentials;

            try
            {
                Login();
                // Settings are stored only after Login returns without an exception, so a failed
                // login never changes what is remembered.
                StoreSettings(action, credentials);

                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;

                // The OTP path stores settings as well, just as a completed login does.
                StoreSettings(action, credentials);
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return;
                }
                catch (ErrorMessageException ex)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                }

                RequestNewInput(action);
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
                RequestNewInput(action);
            }
        }

        private void StoreSettings(CredentialsLoginAction action, Credentials credentials)
        {
            // Service mode skips every write, leaving the provider setup and secure storage
            // unchanged.
            if (_settingsManager.IsService)
            {
                return;
            }

            _provider.RememberMe = action.RememberMe;
            _actionCenter.AppSettings.Setup.UpdateIdentityProvider(_provider);

            // Turning remember-me off removes any stored credentials, so storage follows the last
            // choice.
            if (action.RememberMe)
            {
                _secureStorage.StoreCredentials(credentials);
            }
            else
            {
                _secureStorage.RemoveCredentials();
            }
        }
    }
}
