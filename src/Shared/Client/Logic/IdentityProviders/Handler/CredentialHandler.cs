/*
 * Handler for a CredentialProvider. The constructor stores the provider as the inherited Provider,
 * and each factory call returns a new credentials action with its arguments passed through.
 * RenewToken is not overridden, so it calls its callback at once.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class CredentialHandler : ProviderHandler
    {
        public CredentialHandler(CredentialProvider provider)
        {
            Provider = provider;
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewCredentialsAction();
        }

        public override IUserAction CreateEnterPasswordAction(string actionIdentifier, string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordCredentialsAction(actionIdentifier, message, remedyProperties);
        }
    }
}
