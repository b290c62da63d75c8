/*
 * Supplies a FIDO2 PIN to the current onboarding OTP step. It reuses the MFA code contract, but
 * the pin is stored in the action's Fido2Pin rather than in Otp. The action's error messages are
 * then cleared and it is submitted. A view action of any other type returns the general error
 * code.
 */
using Shared.Client.App.Connection.LiveApps.Empower.JsonRpc;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic
{
    public class LoginMfaFido2PinContractLogic : EmpowerContractLogic<LoginMfaCodeContract> {
        public LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : base(contract) {
        }

        protected override EmpowerJsonRpcResult Process(LoginMfaCodeContract contract, IViewAction viewAction, EmpowerActionCenter empowerActionCenter) {

            if (!(viewAction is OnBoardingOtpAction action))
                return EmpowerJsonRpcReturnCodes.GeneralError;

            action.Fido2Pin = contract.Pin;

            action.RemoveErrorMessages();
            action.Submit();

            return EmpowerJsonRpcReturnCodes.GeneralSuccess;
        }
    }
}
