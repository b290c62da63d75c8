/*
 * Runs SAML login in two phases. First it tries Login directly. When the controller answers with
 * HttpSeeOtherException, it creates a provider handler that renews the SAML token and marks the
 * login as in progress. When the token callback fires, HandleSamlHandlerInput sets
 * _tryProviderLogin and requests input and processing, so the next HandleInput calls Login again;
 * if that attempt does not finish, the token is discarded and an error is shown. _tryProviderLogin
 * and _providerHandler link these calls, and CleanUp resets both.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class ConnectSamlLoginHandler : ConnectLoginHandler<SamlLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;
        /// <summary>
        /// This flag is set by the token callback and cleared by the next HandleInput. While it is
        /// set, HandleInput takes the second-attempt path and cancel does nothing.
        /// </summary>
        private bool _tryProviderLogin;
        private ProviderHandler _providerHandler;

        public ConnectSamlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, LoginData loginData, SamlProvider provider)
            : base(actionCenter, controllerLoginApi, loginData, new SamlAuthenticationDisplayMessages())
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
        }

        protected override void HandleCancel(SamlLoginAction action)
        {
            // Cancel acts only while a token renewal is pending, before the callback has fired.
            if (!_tryProviderLogin && action.LoginInProgress)
            {
                CleanProviderHandler();

                action.LoginInProgress = false;
                RequestNewInput(action);
            }
        }

        protected override void DefaultActionData(SamlLoginAction action)
        {
        }

        protected override void CleanUp()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
            _tryProviderLogin = false;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && ActionCenter.AppSettings.AutoSaml;
        }

        protected override void RemoveErrorMessages(SamlLoginAction action)
        {
        }

        protected override void HandleInput(SamlLoginAction action)
        {
            // A submit while renewal is pending asks the existing provider handler to retry
            // instead of starting a new login.
            if (action.LoginInProgress && !_tryProviderLogin)
            {
                action.LoginInProgress = false;
                RequestNewInput(action);
                ((SamlHandler) _providerHandler).Retry(_provider);
                return;
            }


            // ValidateLogin runs on every call, before the flag is checked. The flag only decides
            // which block below handles the result.
            if (!ValidateLogin(action) && !_tryProviderLogin)
            {
                // An error already set means Login failed for a reason other than the redirect, so
                // no token renewal starts.
                if (action.ErrorMessage != null)
                {
                    RequestNewInput(action);
                    return;
                }

                action.LoginInProgress = true;

                _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);
                try
                {
                    // RenewToken receives a callback to run when a token is available. If it
                    // throws, the error is shown, but input is still requested below.
                    _providerHandler.RenewToken(() => HandleSamlHandlerInput(action));
                }
                catch (ErrorMessageException e)
                {
                    Log.Warn($"SAML token failed '{e.Message}'");
                    action.ErrorMessage = e.ErrorMessage;
                }

                RequestNewInput(action);
                return;
            }

            if (_tryProviderLogin)
            {
                action.LoginInProgress = false;
                _tryProviderLogin = false;

                // The retry with the new token did not finish. A specific error from Login is
                // kept; otherwise a generic internal error is shown.
                if (!ErrorMessage.HasError(action.ErrorMessage))
                {
                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                }

                CleanProviderHandler();

                // The token is dropped so that the next attempt renews it.
                _provider.DiscardToken();

                RequestNewInput(action);
            }
        }

        private void HandleSamlHandlerInput(SamlLoginAction action)
        {
            // The flag is set before cleanup and the input request, so the following HandleInput
            // takes the second-attempt path.
            _tryProviderLogin = true;

            action.LoginInProgress = false;

            CleanProviderHandler();

            RequestNewInput(action, true);
            RequireProcessing();
        }

        private void CleanProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Returns true only when Finish was called with LoggingIn or OnBoardingOtp. False means a
        /// redirect, or an error now set on the action.
        /// </summary>
        private bool ValidateLogin(SamlLoginAction action)
        {
            try
            {
                Login();
                Finish(LoginState.LoggingIn);
                return true;
            }
            catch (HttpSeeOtherException)
            {
                return false;
            }
            catch (OnBoardingOtpException e)
            {
                LoginData.OnBoardingOtpMessage = e.OtpMessage;
                try
                {
                    // If the OTP response names a user and the provider has none, that user is
                    // adopted and login is tried once more. The recursion stops there because the
                    // provider username is now set.
                    if (!string.IsNullOrEmpty(e.Username) && string.IsNullOrEmpty(_provider.Username))
                    {
                        _provider.Username = e.Username;
                        return ValidateLogin(action);
                    }

                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                    Finish(LoginState.OnBoardingOtp);
                    return true;
                }
                catch (ErrorMessageException ex)
                {
                    action.ErrorMessage = ex.ErrorMessage;
                }
            }
            catch (ErrorMessageException e)
            {
                action.ErrorMessage = e.ErrorMessage;
            }

            return false;
        }
    }
}
