/*
 * Holds one OTP prompt: its remedy properties, the seed, the user's input and the running push
 * task. Type derives the UI mode from the FIDO2 and Push flags, and StopTask ends the push task
 * through its Canceled flag.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using Login.Tasks;
    using Shared.Client.Logic.Components.UserAction.Types;
    using Shared.Client.Logic.Components.UserAction.Types.Otp;

    /// <summary>
    /// A one-time password a gateway asks for as a remedy: a code (TOTP or RADIUS), a push, or a FIDO2 security key.
    /// </summary>
    public class OtpAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        public IOtpSeed Seed { get; set; }

        public PushOtpTask OtpTask { get; set; }

        public string Otp { get; set; }

        public string Fido2Pin { get; set; }

        public bool FIDO2 { get; set; }

        public bool FIDO2PinRequired { get; set; }

        public bool Push { get; set; }

        public bool SendPassword { get; set; }

        public int Timeout { get; set; }

        public string RadiusState { get; set; }

        public string Secret { get; set; }

        public string Barcode { get; set; }

        public string OtpUrl { get; set; }

        /// <summary>
        /// The display name comes from the remedy properties, so remedyProperties must not be null.
        /// </summary>
        public OtpAction(string id, string message, RemedyProperties remedyProperties) : base(id, message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
        }

        /// <summary>
        /// True only while a task is set, not canceled and still without a result.
        /// </summary>
        public bool TaskRunning => OtpTask != null && !OtpTask.Canceled && !OtpTask.HasResult;

        public void StopTask()
        {
            // Canceling only sets the task's flag. Dropping the reference makes TaskRunning false
            // at once, even if the task has not stopped yet.
            if (OtpTask != null)
            {
                OtpTask.Canceled = true;
            }
            OtpTask = null;
        }

        public override string Type
        {
            get
            {
                // FIDO2 takes precedence over Push: with both true the type is "mfaFido2", or
                // "mfaFido2Pin" when a PIN is required. With neither flag set it is "mfaCode".
                if (FIDO2)
                {
                    return FIDO2PinRequired ? "mfaFido2Pin" : "mfaFido2";
                }
                return Push ? "mfaPush" : "mfaCode";
            }
        }
    }
}
