/*
 * Passes the requested auto-start flag to the action center and replies with a plain true result
 * instead of a named return code. The view action is not consulted, and an exception from the
 * action center is not caught here.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetAutoStartContractLogic : EmpowerContractLogic<SetAutoStartContract> {
        public SetAutoStartContractLogic(SetAutoStartContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(SetAutoStartContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            empowerActionCenter.RespondToAutoStart(contract.AutoStart);
            return EmpowerJsonRpcResult.CreateResult(true);
        }
    }
}
