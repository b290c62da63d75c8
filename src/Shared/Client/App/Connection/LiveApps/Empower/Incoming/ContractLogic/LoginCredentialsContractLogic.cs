/*
 * Maps a credentials login request onto a CredentialsLoginAction by overriding SetLoginActionData
 * of the login base logic. The four fields, including both boolean flags, are copied one to one,
 * with no checks for empty or null strings.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginCredentialsContractLogic : EmpowerLoginActionContractLogic<LoginCredentialsContract, CredentialsLoginAction> {
        public LoginCredentialsContractLogic(LoginCredentialsContract contract) : base(contract) {
        }

        protected override void SetLoginActionData(CredentialsLoginAction action, LoginCredentialsContract contract)
        {
            action.Username = contract.Username;
            action.Password = contract.Password;
            action.RememberMe = contract.RememberMe;
            action.UseStoredCredentials = contract.UseStoredCredentials;
        }
    }
}
