/*
 * Creates text message communications over the VPN driver's control channel connection, with one
 * new channel for each requested id.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using System.IO;

namespace Shared.Client.Logic.Components.ControlChannel.Factory
{
    /// <summary>
    ///   Links the message communication to our VPND driver connection.
    /// </summary>
    public class VpnDriverTextCommunicationFactory : ITextMessageCommunicationFactory
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverControlChannelTransmitter;

        public VpnDriverTextCommunicationFactory(IVpnDriverControlChannelCommunication vpnDriverControlChannel)
        {
            _vpnDriverControlChannelTransmitter = vpnDriverControlChannel;
        }

        public ITextMessageCommunication CreateTextMessageCommunication(string id)
        {
            // Throws IOException when the driver is not connected, so the caller gets no channel
            // at all.
            if (!_vpnDriverControlChannelTransmitter.Connected)
            {
                throw new IOException("VPN driver is not reachable.");
            }

            // Every call creates a new channel object for the given id over the same shared driver
            // connection.
            return new VpnDriver.VpnDriverControlChannel(_vpnDriverControlChannelTransmitter, id);
        }
    }
}
