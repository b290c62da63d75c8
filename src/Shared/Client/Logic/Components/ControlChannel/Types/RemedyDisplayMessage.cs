/*
 * Remedy action that presents a message to the user. It carries the message and an action
 * identifier, and its type is always DisplayMessage.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// Presents a message to the user.
    /// </summary>
    public class RemedyDisplayMessage : IRemedyControlChannelAction
    {
        public string Message { get; }
        public string ActionIdentifier { get; }

        public ControlChannelType Type => ControlChannelType.DisplayMessage;

        public RemedyDisplayMessage(string message, string actionIdentifier)
        {
            ActionIdentifier = actionIdentifier;
            Message = message;
        }

        public override string ToString()
        {
            // The string includes only the message, not the action identifier.
            return $"[RemedyDisplayMessage: Message '{Message}']";
        }
    }
}
