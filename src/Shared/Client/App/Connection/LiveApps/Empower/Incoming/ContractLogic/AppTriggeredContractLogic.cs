/*
 * Handles an app-triggered notice by passing the contract's id to the action center's response for
 * triggered apps. If that succeeds, the general success code is returned.
 */
using System;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class AppTriggeredContractLogic : EmpowerContractLogic<AppTriggeredContract>
    {
        public AppTriggeredContractLogic(AppTriggeredContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(AppTriggeredContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            try
            {
                empowerActionCenter.RespondToAppTriggered(contract.Id);
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (Exception exc)
            {
                // An exception from the action center is caught here and never escapes Process;
                // the caller sees only an error result whose message is the exception's message.
                return EmpowerJsonRpcResult.CreateErrorWithCustomMessage(exc.Message);
            }
        }
    }
}
