/*
 * Adds OnControlChannelClosed, which passes a DisconnectReason, to the app update event inherited
 * from IControlChannelAppUpdate.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelEvents : IControlChannelAppUpdate
    {
        event ControlChannelClosedDelegate OnControlChannelClosed;
    }
}
