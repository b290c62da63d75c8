namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;
    using Controller.Contracts;
    using Shared.Client.Logic.Components.UserAction.Types;
    using Utility.Json;

    /// <summary>
    /// Asks the user for a certificate password for a remedy. It carries a function that produces
    /// the SignedData.
    /// </summary>
    public class EnterPasswordCertificateAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }

        /// <summary>
        /// Only stored here; this class never calls it.
        /// </summary>
        public Func<SignedData> CreateSignedDataFunction { get; }

        /// <summary>
        /// remedyProperties must be non-null, because its DisplayName is read in the base
        /// constructor call.
        /// </summary>
        public EnterPasswordCertificateAction(string id, string message, RemedyProperties remedyProperties, Func<SignedData> createSignedDataFunction) : base(id, message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
            CreateSignedDataFunction = createSignedDataFunction;
        }

        public override string Type => "enterPasswordCertificate";
    }
}
