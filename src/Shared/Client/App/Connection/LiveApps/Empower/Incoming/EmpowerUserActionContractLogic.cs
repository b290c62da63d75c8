/*
 * Provides the common flow for requests that answer a pending user action. Process looks the
 * action up by the contract's id and checks that it has the expected action type. It then lets the
 * subclass copy request data onto the action through SetActionData, clears the action's error
 * messages and submits it. EmpowerDefaultUserActionContractLogic fixes the types to a generic
 * respond contract and any user action, with nothing to copy.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming {
    public abstract class EmpowerUserActionContractLogic<TContract, TActionType> : EmpowerContractLogic<TContract> where TContract : UserActionContract where TActionType : IUserAction {
        /// <summary>
        /// A subclass hook that runs only after the action has been found and type-checked, just
        /// before errors are cleared and Submit is called.
        /// </summary>
        protected abstract void SetActionData(TContract contract, TActionType action);

        protected EmpowerUserActionContractLogic(TContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(TContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            if (!ValidateUserAction(
                contract.Id, empowerActionCenter, out TActionType action, out EmpowerJsonRpcResult result))
                return result;

            SetActionData(contract, action);

            action.RemoveErrorMessages();
            action.Submit();

            // On this path, result is still the general success code set by ValidateUserAction.
            return result;
        }

        private static bool ValidateUserAction(
            string id, EmpowerActionCenter empowerActionCenter, out TActionType validatedAction, out EmpowerJsonRpcResult jsonRpcResult
        ) {
            // Both out values get defaults first, so every return path leaves them assigned, and a
            // found action of the right type keeps the success code.
            jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralSuccess;
            validatedAction = default(TActionType);
            
            IUserAction action = empowerActionCenter.GetAction(id);
            if (action == null) {
                // An unknown id gives the specific not-found code, while an action of the wrong
                // type below gets only the general error code.
                jsonRpcResult = EmpowerJsonRpcReturnCodes.UaRequestNotFoundError;
                return false;
            }
            
            if (!(action is TActionType)) {
                jsonRpcResult = EmpowerJsonRpcReturnCodes.GeneralError;
                return false;
            }

            validatedAction = (TActionType)action;
            return true;
        }
    }
    
    public class EmpowerDefaultUserActionContractLogic : EmpowerUserActionContractLogic<RespondGenericContract, IUserAction>
    {
        protected EmpowerDefaultUserActionContractLogic(RespondGenericContract contract) : base(contract) {}
        
        protected override void SetActionData(RespondGenericContract contract, IUserAction action) {}
    }
}
