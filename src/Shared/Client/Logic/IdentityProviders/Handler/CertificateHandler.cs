/*
 * Provider handler for certificate sign-in. It creates the certificate renew action and a password
 * action, and the password action signs data with the certificate provider.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class CertificateHandler : ProviderHandler
    {
        private readonly CertificateProvider _provider;

        public CertificateHandler(CertificateProvider provider)
        {
            // The provider is kept both in the base property and in a typed field, which gives
            // access to CreateSignedData.
            Provider = _provider = provider;
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewCertificateAction();
        }

        public override IUserAction CreateEnterPasswordAction(string actionIdentifier, string message, RemedyProperties remedyProperties)
        {
            // The provider's CreateSignedData method is handed to the action, so the action can
            // sign data through this provider.
            return new EnterPasswordCertificateAction(actionIdentifier, message, remedyProperties, _provider.CreateSignedData);
        }
    }
}
