/*
 * A LoginAction with one added flag for a SAML sign-in in progress.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class SamlLoginAction : LoginAction
    {
        public bool LoginInProgress { get; set; }
    }
}
