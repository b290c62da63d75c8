/*
 * Pairs LoginSamlContract with SamlLoginAction through the login base logic; the data-setting hook
 * is overridden as a no-op.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginSamlContractLogic : EmpowerLoginActionContractLogic<LoginSamlContract, SamlLoginAction> {
        
        public LoginSamlContractLogic(LoginSamlContract contract) : base(contract) {
        }

        // There are no data to set.
        protected override void SetLoginActionData(SamlLoginAction action, LoginSamlContract contract) {
        }
    }
}
