/*
 * Answers an incoming user action request by asking the action center to activate the action with
 * the contract's id, then replies with the general success code.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class ActivateActionContractLogic : EmpowerContractLogic<UserActionContract> {
        public ActivateActionContractLogic(UserActionContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            // The id is not looked up or type-checked first, and the view action plays no part;
            // unless ActivateAction throws, the reply is always success.
            empowerActionCenter.ActivateAction(contract.Id);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
