/*
 * The handle returned by BeginLogin and BeginUpdateTokens on IControlChannelClient.
 */
namespace Shared.Client.Logic.Components.ControlChannel
{
    public interface IControlChannelRequestHandler
    {
        bool GetResult();
        bool ResultCollected();
    }
}
