/*
 * Passes the requested auto-SAML setting to the action center and replies with a plain true result
 * instead of one of the named return codes. The view action is not consulted, so the request is
 * handled the same way whatever the current view action is.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetAutoSamlContractLogic : EmpowerContractLogic<SetAutoSamlContract> {
        public SetAutoSamlContractLogic(SetAutoSamlContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(SetAutoSamlContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            empowerActionCenter.RespondToAutoSaml(contract.AutoSaml);
            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
