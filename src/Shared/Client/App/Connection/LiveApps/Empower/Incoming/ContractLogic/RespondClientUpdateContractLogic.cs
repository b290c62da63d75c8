/*
 * Forwards a client-update response to the action center using the id from a generic respond
 * contract, then returns the general success code. The id is passed straight through, without
 * first looking up or checking the matching user action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic {
    public class RespondClientUpdateContractLogic : EmpowerContractLogic<RespondGenericContract> {
        
        public RespondClientUpdateContractLogic(RespondGenericContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(RespondGenericContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            empowerActionCenter.RespondToClientUpdate(contract.Id);
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
