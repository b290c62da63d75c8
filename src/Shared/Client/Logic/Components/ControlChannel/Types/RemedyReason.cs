/*
 * Remedy action whose type is always Reason. It carries a message, remedy properties and an action
 * identifier, all set once in the constructor.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyReason : IRemedyControlChannelAction
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }

        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
        }

        public ControlChannelType Type => ControlChannelType.Reason;

        public override string ToString()
        {
            // The string shows the message and the properties, but not the action identifier.
            return $"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }
}
