/*
 * Cancels the current one-time-password onboarding step when asked. The request body is empty, so
 * the only input is the current view action. If that action is not an OnBoardingOtpAction, nothing
 * is canceled and the general error code is returned; otherwise Cancel is called and success is
 * returned.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class CancelLoginContractLogic : EmpowerContractLogic<EmptyContract>
    {
        public CancelLoginContractLogic(EmptyContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(EmptyContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter)
        {
            if (!(viewAction is OnBoardingOtpAction otpAction))
                return EmpowerJsonRpcReturnCodes.GeneralError;

            otpAction.Cancel();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
