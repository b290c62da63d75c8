namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;

    /// <summary>
    /// Tells the user the TOTP seed to enrol before the code is asked for.
    /// </summary>
    public class OtpSeedInformationAction : UserAction
    {
        public string Secret { get; }

        public string Barcode { get; }

        public string OtpAuthUrl { get; }

        /// <summary>
        /// A fresh GUID id makes each seed notice a separate pending request.
        /// </summary>
        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl) : base(Guid.NewGuid().ToString(), message)
        {
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }

        public override string Type => "otpSeedInformation";
    }
}
