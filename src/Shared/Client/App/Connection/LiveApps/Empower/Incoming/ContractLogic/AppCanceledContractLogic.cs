/*
 * Handles an app-canceled notice by telling the action center to respond to the cancellation. Any
 * exception thrown by that call is caught and turned into an error result carrying the exception's
 * message, so the failure goes back to the caller as a JSON-RPC error instead of propagating out
 * of Process.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class AppCanceledContractLogic : EmpowerContractLogic<AppCanceledContract>
    {
        public AppCanceledContractLogic(AppCanceledContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(AppCanceledContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            try
            {
                empowerActionCenter.RespondAppCanceled();
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (Exception exc)
            {
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(exc.Message);
            }
        }
    }
}
