/*
 * Mutable description of a gateway: its name, control-channel and VPN endpoints, handshake
 * protocol and weight. ToString labels Name as "Id".
 */
using System;

namespace Shared.Client.Tokens
{
    public class GatewayInfo
    {
        public string Name { get; set; }
        public Uri ControlChannelUrl { get; set; }
        public string VpndUrl { get; set; }
        public ConnectionHandshake VpnProtocol { get; set; }
        public int Weight { get; set; }

        public override string ToString()
        {
            return $"Id: {Name}, ControlChannelUrl: {ControlChannelUrl}, VpndUrl: {VpndUrl}, VpnProtocol: {VpnProtocol}, Weight: {Weight}";
        }
    }
}
