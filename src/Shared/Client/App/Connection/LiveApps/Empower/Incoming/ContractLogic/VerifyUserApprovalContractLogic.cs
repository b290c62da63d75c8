/*
 * Accepts user approval through the setup logic, waits for it with GetResult, then returns general
 * success. The contract and view action are not read, and any exception from the acceptance
 * propagates to the caller.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class VerifyUserApprovalContractLogic : EmpowerContractLogic<VerifyUserApprovalContract>
    {
        public VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(VerifyUserApprovalContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            empowerActionCenter.SetupLogic.AcceptUserApproval().GetResult();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
