/*
 * Delivers a one-time code for the current onboarding OTP step. If the view action is not an
 * OnBoardingOtpAction, the general error code is returned and nothing changes; otherwise the pin
 * becomes the action's Otp and the action is submitted.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaCodeContractLogic : EmpowerContractLogic<LoginMfaCodeContract> {
        public LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {
            if (!(viewAction is OnBoardingOtpAction action))
                return EmpowerJsonRpcReturnCodes.GeneralError;

            action.Otp = contract.Pin;

            // Error messages are cleared before Submit, so messages from an earlier attempt are
            // gone before the new submission runs.
            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
