/*
 * Keeps the state of the on-boarding multi-factor step: the entered code or FIDO2 PIN, which mode
 * is active, TOTP enrolment data, and a second error message next to the base one. Error reporting
 * merges the two messages, and ServiceResponse rejects this flow with its own exception type.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System.Collections.Generic;
    using App.Interfaces;
    using Shared.Service.Exceptions;
    using Shared.Client.Logic.Components.Ui.Types;

    /// <summary>
    /// The multi-factor step of a first sign-in (on-boarding): a code, a push, or a FIDO2 security key.
    /// </summary>
    public class OnBoardingOtpAction : LoginAction
    {
        public string Message { get; set; }

        public string Otp { get; set; }

        public string Fido2Pin { get; set; }

        public bool FIDO2 { get; set; }

        public bool FIDO2PinRequired { get; set; }

        public bool Push { get; set; }

        public bool WaitingPush { get; set; }

        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string OtpAuthUrl { get; set; }

        public ErrorMessage ExtraErrorMessage { get; set; }

        public override List<ErrorMessage> GetErrorMessages()
        {
            // Returns both messages, including any that are null.
            return new List<ErrorMessage> { ErrorMessage, ExtraErrorMessage };
        }

        public override ErrorMessage GetErrorMessage()
        {
            // For example, base "Invalid code" and extra "Push timed out" give "Invalid code -
            // Push timed out". An extra message with no base error is returned alone, and without
            // an extra error the base message comes back unchanged.
            if (!ErrorMessage.HasError(ExtraErrorMessage))
            {
                return ErrorMessage;
            }

            return new ErrorMessage(ErrorMessage.HasError(ErrorMessage) ? $"{ErrorMessage.Message} - {ExtraErrorMessage.Message}" : ExtraErrorMessage.Message);
        }

        public override void RemoveErrorMessages()
        {
            base.RemoveErrorMessages();
            // The extra message is cleared too, so a stale one is not merged into later errors.
            ExtraErrorMessage = null;
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException("On-boarding with multi-factor authentication is not supported by the service.");
        }
    }
}
