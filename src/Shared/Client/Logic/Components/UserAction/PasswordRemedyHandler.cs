/*
 * Turns enter-password remedies into user actions and validates what the user submits. Consume
 * asks the logic for a provider handler matching the remedy's provider id, keeps that handler's
 * provider, and requests the action the handler builds. When a queued action comes back through
 * Process, it is dispatched by type: credentials carry the typed password, SAML renews a token
 * through a fresh provider handler, and certificate actions sign data. Each path builds an
 * EnterPasswordInfo and passes it to the logic's validation. Validation then either shows a
 * success check or pushes the action back with an error.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordRemedyHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// Provider handler used for SAML renewal; it is replaced on each SAML result and released
        /// through CleanUpProviderHandler.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Provider from the last consumed remedy, reused to create a new handler when a SAML
        /// result arrives.
        /// </summary>
        private IdentityProvider _provider;

        public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(Interfaces.IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyEnterPassword enterPasswordConsumable)
            {
                var providerHandler = Logic.CreateProviderHandler(enterPasswordConsumable.RemedyProperties.ProviderId);
                // CreateProviderHandler logs and returns null when the provider cannot be found;
                // the remedy is then dropped without showing anything.
                if (providerHandler == null)
                {
                    return;
                }

                _provider = providerHandler.Provider;
                var userAction = providerHandler.CreateEnterPasswordAction(enterPasswordConsumable.ActionIdentifier, enterPasswordConsumable.Message, enterPasswordConsumable.RemedyProperties);
                RequestAction(userAction, props);
                // Hooked after RequestAction, so cancelling the action also releases any provider
                // handler still held in _providerHandler.
                userAction.OnCancel += CleanUpProviderHandler;
            }
        }

        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private void HandleEnterPasswordSamlResult(EnterPasswordSamlAction action)
        {
            // Any earlier handler is cleaned up before a new one is made from the stored provider.
            CleanUpProviderHandler();
            _providerHandler = Logic.CreateProviderHandlerFromProvider(_provider);

            try
            {
                _providerHandler?.RenewToken(() =>
                {
                    // Renewal counts as failed unless the provider is a SAML provider holding a
                    // token; the action then gets an internal error and is pushed back for input.
                    if (!(_providerHandler?.Provider is SamlProvider samlProvider) || samlProvider.Token == null)
                    {
                        CleanUpProviderHandler();
                        action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                        Logic.RequestNewInput(action);
                        return;
                    }

                    var enterPasswordInfo = EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.Token);
                    CleanUpProviderHandler();
                    // Marks the action as processing while the token is validated;
                    // ValidateEnterPassword then shows success or pushes the action back with the
                    // error.
                    Logic.RequestNewInput(action, true);
                    ValidateEnterPassword(action, enterPasswordInfo);
                });
            }
            catch (ErrorMessageException e)
            {
                Log.Warn($"SAML token renewal failed '{e.Message}'");
                action.ErrorMessage = e.ErrorMessage;
            }

            // Runs after RenewToken returns or throws, pushing the action with Processing cleared
            // and carrying the error from the catch when one was set.
            Logic.RequestNewInput(action);
        }

        private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
        {
            var enterPasswordInfo = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
            ValidateEnterPassword(credentialsAction, enterPasswordInfo);
        }

        private void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificationAction)
        {
            try
            {
                // The signing function runs here; a CryptographicException from it becomes the
                // action's error message and the user is asked again.
                var enterPasswordInfo = EnterPasswordInfo.Certificate(certificationAction.RemedyProperties, certificationAction.CreateSignedDataFunction.Invoke());
                ValidateEnterPassword(certificationAction, enterPasswordInfo);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                certificationAction.ErrorMessage = new ErrorMessage(e.Message);
                Logic.RequestNewInput(certificationAction);
            }
        }

        /// <summary>
        /// Shared end step: on success the action shows its check and is removed after the delay in
        /// ShowSuccessfulFeedback; otherwise the returned error is attached and input is requested
        /// again.
        /// </summary>
        private void ValidateEnterPassword(IUserAction enterPasswordAction, EnterPasswordInfo enterPasswordInfo)
        {
            if (Logic.ValidateEnterPassword(enterPasswordInfo, out var errorMessage))
            {
                ShowSuccessfulFeedback(enterPasswordAction);
                return;
            }

            enterPasswordAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(enterPasswordAction);
        }

        public override void Process(IUserAction action)
        {
            if (action is EnterPasswordCredentialsAction credentialsAction)
            {
                HandleEnterPasswordCredentialResult(credentialsAction);
            }

            if (action is EnterPasswordSamlAction samlAction)
            {
                HandleEnterPasswordSamlResult(samlAction);
            }

            if (action is EnterPasswordCertificateAction certificateAction)
            {
                HandleEnterPasswordCertificateResult(certificateAction);
            }
        }
    }
}
