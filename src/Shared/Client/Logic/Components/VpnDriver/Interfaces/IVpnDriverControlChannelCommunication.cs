/*
 * Message link for control channel traffic through the VPN driver. Connected and
 * OnConnectionChanged report link state, SendControlChannelMessage sends a contract, and received
 * messages and errors arrive tagged with a site id.
 */
using Shared.Client.Logic.Components.VpnDriver.Contracts;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    public delegate void OnConnectionChangedDelegate(bool connected);

    /// <summary>
    /// Uses VpnDriverCommunicationStatus, while OnConnectionChangedDelegate passes a plain bool.
    /// </summary>
    public delegate void OnCommunicationStatusChangedDelegate(VpnDriverCommunicationStatus status);

    /// <summary>
    /// The message arrives as object, so handlers must cast it to the expected contract.
    /// </summary>
    public delegate void OnControlChannelMessageReceivedDelegate(string siteId, object message);
    public delegate void OnControlChannelErrorReceivedDelegate(string siteId);
    public interface IVpnDriverControlChannelCommunication
    {
        bool Connected { get; }

        event OnConnectionChangedDelegate OnConnectionChanged;
        event OnControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
        event OnControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

        void SendControlChannelMessage(VpnDriverControlChannelMessageContract contract);
    }
}
