/*
 * Maps a ClientAppRemedy to the user-action consumable for its remedy type. The type string is
 * resolved through RemedyType.GetRemedyType and compared against four known types in turn. Each
 * builder copies the message and action identifier from the remedy parameters, and all builders
 * except the display-message one also pass the remedy properties.
 */
namespace Shared.Client.Logic.Components.ClientApps.Remedies {
    using System.IO;
    using Client.Logic.Components.ClientApps.Types;
    using Client.Logic.Components.ControlChannel.Types;
    using Client.Logic.Components.UserAction.Interfaces;

    public static class RemedyCreation {
        /// <summary>
        /// Inactive remedies are converted the same way, because the Active flag is not consulted
        /// here.
        /// </summary>
        public static IConsumable CreateConsumable(ClientAppRemedy clientAppRemedy) {
            var appRemedyParams = clientAppRemedy.Params;

            var remedyType = RemedyType.GetRemedyType(clientAppRemedy.Type);

            if (remedyType.Equals(RemedyType.DisplayMessage)) {
                return CreateDisplayMessage(appRemedyParams);
            }

            if (remedyType.Equals(RemedyType.Otp)) {
                return CreateOtp(appRemedyParams);
            }

            if (remedyType.Equals(RemedyType.Reason)) {
                return CreateReason(appRemedyParams);
            }

            if (remedyType.Equals(RemedyType.Password)) {
                return CreatePassword(appRemedyParams);
            }

            // Any type outside the four handled ones ends here, and the raw type string appears in
            // the message.
            throw new InvalidDataException($"Could not parse remedy type '{clientAppRemedy.Type}'");
        }

        private static RemedyDisplayMessage CreateDisplayMessage(ClientAppRemedyParams appRemedyParams) {
            // A display message is built without the remedy properties.
            return new RemedyDisplayMessage(appRemedyParams.Message, appRemedyParams.ActionIdentifier);
        }

        private static RemedyOtp CreateOtp(ClientAppRemedyParams appRemedyParams) {
            return new RemedyOtp(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier);
        }

        private static RemedyReason CreateReason(ClientAppRemedyParams appRemedyParams) {
            return new RemedyReason(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier);
        }

        private static RemedyEnterPassword CreatePassword(ClientAppRemedyParams appRemedyParams) {
            return new RemedyEnterPassword(appRemedyParams.Message, appRemedyParams.Properties, appRemedyParams.ActionIdentifier);
        }
    }
}
