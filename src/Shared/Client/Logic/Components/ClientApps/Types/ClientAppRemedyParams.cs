/*
 * Remedy parameters: action identifier and message copied from the contract, and properties the
 * parser builds from the claims suffix and provider ID.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types {
    using Client.Logic.Components.UserAction.Types;

    public struct ClientAppRemedyParams {
        public string ActionIdentifier { get; }
        public string Message { get; }
        public RemedyProperties Properties { get; }

        public ClientAppRemedyParams(string actionIdentifier, string message, RemedyProperties properties) {
            ActionIdentifier = actionIdentifier;
            Message = message;
            Properties = properties;
        }
    }
}
