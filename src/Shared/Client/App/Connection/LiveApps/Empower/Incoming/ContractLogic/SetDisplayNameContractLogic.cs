/*
 * Handles the set-display-name contract by passing its Name to the action center's SetupLogic.
 * Success gives the GeneralSuccess code. An ErrorMessageException becomes an error result carrying
 * FunctionErrorReturnCode and the exception's message. Any other exception propagates to the
 * caller.
 */
using Newtonsoft.Json;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Exceptions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetDisplayNameContractLogic : EmpowerContractLogic<SetDisplayNameContract>
    {
        public SetDisplayNameContractLogic(SetDisplayNameContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetDisplayNameContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            try
            {
                empowerActionCenter.SetupLogic.SetDisplayName(contract.Name);
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;
            }
            catch (ErrorMessageException e)
            {
                return EmpowerJsonRpcResult.CreateError(EmpowerJsonRpcReturnCodes.FunctionErrorReturnCode, e.Message);
            }
        }
    }
}
