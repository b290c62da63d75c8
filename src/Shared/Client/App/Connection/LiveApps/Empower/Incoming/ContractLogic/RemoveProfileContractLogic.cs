/*
 * Removes a named profile through the action center's setup logic, but only while the center's own
 * ViewAction is a login action; the viewAction parameter is not the one checked. If no login
 * action is current, nothing is removed and the request still returns the general success code.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class RemoveProfileContractLogic : EmpowerContractLogic<SetProfileContract> {
        public RemoveProfileContractLogic(SetProfileContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(SetProfileContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            if (empowerActionCenter.ViewAction is ILoginAction loginAction) {
                empowerActionCenter.SetupLogic.RemoveProfile(contract.Profile, loginAction).GetResult();
            }
            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
