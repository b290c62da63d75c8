/*
 * Picks the OTP failure message: InternalError when the input was not invalid,
 * AdditionalAuthenticationFailed for invalid push or FIDO2 input, and InvalidOtp otherwise.
 */
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isInvalidInput)
        {
            var message = DisplayMessages.InvalidOtp;
            if (!isInvalidInput)
            {
                message = DisplayMessages.InternalError;
            }
            else if (isPush || isFIDO2)
            {
                message = DisplayMessages.AdditionalAuthenticationFailed;
            }

            return message;
        }
    }
}
