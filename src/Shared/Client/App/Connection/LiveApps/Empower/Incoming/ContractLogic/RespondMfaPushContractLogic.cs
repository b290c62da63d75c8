/*
 * Handles a response to an MFA push user action. Process first deactivates and then reactivates
 * the action by id. It then runs the base user action flow, which looks the action up, requires it
 * to be an OtpAction, clears its errors and submits it.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RespondMfaPushContractLogic : EmpowerUserActionContractLogic<UserActionContract, OtpAction> {
        public RespondMfaPushContractLogic(UserActionContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(UserActionContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            // For Push actions, we first need to deactivate the action in order for the Push
            // timer to restart
            empowerActionCenter.DeactivateAction(contract.Id);
            empowerActionCenter.ActivateAction(contract.Id);

            return base.Process(contract, viewAction, empowerActionCenter);
        }

        /// <summary>
        /// Nothing is copied from the contract; the push reply needs only the id already used in
        /// Process.
        /// </summary>
        protected override void SetActionData(UserActionContract contract, OtpAction action)
        {
            
        }
    }
}
