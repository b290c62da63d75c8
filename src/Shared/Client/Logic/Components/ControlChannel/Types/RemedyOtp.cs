/*
 * Remedy action whose type is always Otp. It carries a message, remedy properties and an action
 * identifier, all set once in the constructor.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyOtp : IRemedyControlChannelAction
    {
        public ControlChannelType Type => ControlChannelType.Otp;
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }

        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
            Message = message;
        }

        public override string ToString()
        {
            // The string shows the message and the properties, but not the action identifier.
            return $"[RemedyOtp: Message '{Message}', RemedyProperties '{RemedyProperties}']";
        }
    }
}
