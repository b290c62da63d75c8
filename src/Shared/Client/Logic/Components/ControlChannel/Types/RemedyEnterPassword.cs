/*
 * Remedy action whose type is always RenewPassword. It carries a message, remedy properties and an
 * action identifier, all set once in the constructor.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyEnterPassword : IRemedyControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.RenewPassword;
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }

        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        public override string ToString()
        {
            // The action identifier is left out of this string.
            return $"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }
}
