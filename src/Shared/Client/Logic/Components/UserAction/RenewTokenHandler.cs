/*
 * Runs one token renewal at a time against the logic's own identity provider. Consume stores the
 * caller's Done callback, creates a provider handler and a renew action, and submits SAML or
 * certificate renewals at once when AutoSaml is on. Process updates a credential password or
 * renews a SAML token, then calls Done. The outcome comes back through TokenRenewalResult, which
 * ends the renewal on success or asks again with the error.
 */
using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;

namespace Shared.Client.Logic.Components.UserAction
{
    public class RenewTokenHandler : UserActionLifeCycleHandler
    {
        private ProviderHandler _providerHandler;
        private Action _done;
        private RenewUserAction _renewUserAction;

        public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            // While _renewUserAction is set, further renewal consumables are ignored; it is
            // cleared only by a successful result.
            if (action is TokenRenewalConsumable tokenRenewalConsumable && _renewUserAction == null)
            {
                _done = tokenRenewalConsumable.Done;
                // Guid.Empty makes the logic use its own identity provider rather than one looked
                // up by id.
                _providerHandler = Logic.CreateProviderHandler(Guid.Empty);

                _renewUserAction = _providerHandler.CreateRenewAction();
                RequestAction(_renewUserAction, props);

                if (Logic.AppSettings.AutoSaml && (_providerHandler.Provider is SamlProvider || _providerHandler.Provider is CertificateProvider))
                {
                    _renewUserAction.Submit();
                }
            }
        }

        public override void Process(IUserAction action)
        {
            if (!(action is RenewUserAction))
            {
                return;
            }

            if (action is RenewCredentialsAction credentialsAction && _providerHandler.Provider is CredentialProvider credentialsProvider)
            {
                // Keeps the stored username and replaces only the password with the one just
                // entered.
                credentialsProvider.Credentials = new Tokens.Credentials(credentialsProvider.Credentials.Username, credentialsAction.Password);
            }

            if (action is RenewSamlTokenAction)
            {
                HandleSaml(action);
            }
            else
            {
                _done();
            }
        }

        private void HandleSaml(IUserAction action)
        {
            _providerHandler.RenewToken(() =>
            {
                _providerHandler.CleanUp();
                Logic.RequestNewInput(_renewUserAction, true);
                _done();
            });
            // Pushed right after RenewToken starts, clearing Processing; the callback later sets
            // Processing on the renew action before calling Done.
            Logic.RequestNewInput(action);
        }

        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            if (_renewUserAction == null)
            {
                return;
            }

            // A null error means success; all renewal state is cleared so the next consumable can
            // start a new renewal.
            if (errorMessage == null)
            {
                ShowSuccessfulFeedback(_renewUserAction);
                _renewUserAction = null;
                _done = null;
                CleanUpProviderHandler();
            }
            else
            {
                _renewUserAction.ErrorMessage = errorMessage;
                Logic.RequestNewInput(_renewUserAction);
            }
        }

        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }
    }
}
