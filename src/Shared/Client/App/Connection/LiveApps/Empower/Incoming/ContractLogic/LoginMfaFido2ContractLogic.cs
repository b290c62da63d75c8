/*
 * Continues the current onboarding OTP step with a FIDO2 confirmation that carries no data. When
 * the view action is an OnBoardingOtpAction, its error messages are cleared and it is submitted
 * with whatever values it already holds. Any other view action yields the general error code.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaFido2ContractLogic : EmpowerContractLogic<EmptyContract> {
        public LoginMfaFido2ContractLogic(EmptyContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(EmptyContract genericContract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            if (!(viewAction is OnBoardingOtpAction action))
                return EmpowerJsonRpcReturnCodes.GeneralError;

            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
