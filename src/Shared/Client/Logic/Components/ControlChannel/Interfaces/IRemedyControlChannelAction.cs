/*
 * Joins IControlChannelAction and IConsumable into one contract and adds a read-only remedy
 * message and action identifier.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IRemedyControlChannelAction : IControlChannelAction, IConsumable
    {
        string Message { get; }
        string ActionIdentifier { get; }
    }
}
