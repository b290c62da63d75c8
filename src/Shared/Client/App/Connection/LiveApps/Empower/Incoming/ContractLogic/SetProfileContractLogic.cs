/*
 * Applies the requested profile only when the action center's current view action is a login
 * action. In every other case it returns success without changing anything.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class SetProfileContractLogic : EmpowerContractLogic<SetProfileContract>
    {
        public SetProfileContractLogic(SetProfileContract contract) : base(contract)
        {
        }

        protected override EmpowerJsonRpcResult Process(SetProfileContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            // This checks the action center's own ViewAction, not the viewAction argument.
            if (!(empowerActionCenter.ViewAction is ILoginAction loginAction))
                return EmpowerJsonRpcReturnCodes.GeneralSuccess;

            // Clean-up runs before SetProfile. GetResult waits for SetProfile to finish, so
            // success comes only after it completes, and its exceptions propagate.
            empowerActionCenter.CleanUp();
            empowerActionCenter.SetupLogic.SetProfile(contract.Profile, loginAction).GetResult();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
