/*
 * Base for control channel actions, each tagged with a ControlChannelType. ITokenAction extends
 * it.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public interface IControlChannelAction
    {
        ControlChannelType Type { get; }
    }
}
