/*
 * Runs certificate login. DefaultActionData fills the action with the authentication certificates
 * read from secure storage and preselects one. HandleInput passes the chosen certificate to the
 * certificate provider and calls the base Login. Each outcome ends in Finish with LoggingIn or
 * OnBoardingOtp, or in RequestNewInput with an error set on the action. The provider's
 * SecureCertificate is shared state: HandleInput writes it, and a later DefaultActionData reads
 * its Id to select the same certificate again.
 */
using System.Collections.Generic;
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
    public class ConnectCertificateLoginHandler : ConnectLoginHandler<CertificateLoginAction>
    {
        private readonly IActionCenterProvider _actionCenter;
        private readonly CertificateProvider _provider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        /// <summary>
        /// Holds the last fetched certificate list and starts empty. Only a successful fetch
        /// replaces it, so after a failed fetch this field keeps the earlier list while the action
        /// gets a fresh empty one.
        /// </summary>
        private List<SecureCertificate> _certificates = new List<SecureCertificate>();

        public ConnectCertificateLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi, CertificateProvider provider,
            ISettingsManager settingsManager, ISecureStorage secureStorage, LoginData loginData)
            : base(actionCenter, loginApi, loginData, new CertificateAuthenticationDisplayMessages())
        {
            _actionCenter = actionCenter;
            _provider = provider;

            _settingsManager = settingsManager;
            _secureStorage = secureStorage;
        }

        /// <summary>
        /// Service mode always allows auto-login. Otherwise both the caller's permission and the
        /// AutoSaml app setting are needed.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return _settingsManager.IsService || (allowAutoLogin && ActionCenter.AppSettings.AutoSaml);
        }

        protected override void HandleCancel(CertificateLoginAction action)
        {
        }

        protected override void DefaultActionData(CertificateLoginAction action)
        {
            // The list is set before the fetch so that the action still holds a non-null list when
            // an exception below returns early.
            action.Certificates = new List<SecureCertificate>();

            try
            {
                _certificates = _secureStorage.FetchAuthenticationCertificates();
            }
            catch (System.DllNotFoundException)
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateLibraryError);
                return;
            }
            catch (System.NotImplementedException)
            {
                action.ErrorMessage = new ErrorMessage(DisplayMessages.CertificateNotSupported);
                return;
            }

            action.Certificates = _certificates;
            // The certificate the provider already holds is preferred, matched by Id. Find returns
            // null when nothing matches.
            action.SelectedCertificate = _certificates.Find(cert => cert.Id == _provider.SecureCertificate?.Id);

            var preferredCertificate = _settingsManager.PreferredAuthenticationCertificateName;
            // The name saved in settings is used only when the Id match found nothing. For
            // example, with no match and a preferred name "X", the first certificate named "X" is
            // selected, or the selection stays null.
            if (action.SelectedCertificate == null && !string.IsNullOrEmpty(preferredCertificate))
            {
                action.SelectedCertificate = _certificates.Find(cert => cert.Name == preferredCertificate);
            }
        }

        protected override void HandleInput(CertificateLoginAction action)
        {
            // The selection is written to the provider before the null check, so choosing nothing
            // also clears the provider's certificate.
            _provider.SecureCertificate = action.SelectedCertificate;
            if (_provider.SecureCertificate == null)
            {
                Log.Info("No authentication certificate found.");
                action.ErrorMessage = new ErrorMessage("No authentication certificate found.");
                RequestNewInput(action);
                return;
            }

            try
            {
                Login();

                // The identity provider is saved to the app setup only after Login returns without
                // an exception, and never in service mode.
                if (!_settingsManager.IsService)
                {
                    _actionCenter.AppSettings.Setup.UpdateIdentityProvider(_provider);
                }

                Finish(LoginState.LoggingIn);
            }
            catch (OnBoardingOtpException e)
            {
                // An on-boarding OTP response still saves the provider and then requests an OTP
                // seed. If seeding fails, its error goes on the action and the user is asked
                // again.
                LoginData.OnBoardingOtpMessage = e.OtpMessage;

                if (!_settingsManager.IsService)
                {
                    _actionCenter.AppSettings.Setup.UpdateIdentityProvider(_provider);
                }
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

        protected override void RemoveErrorMessages(CertificateLoginAction action)
        {
        }
    }
}
