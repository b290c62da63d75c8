using Shared.Openssl;

namespace Shared.Vpn
{
    /// <summary>
    /// Where a VPN site delivers what its tunnel carries: site status, IP packets and control-channel messages.
    /// </summary>
    public interface IVpnDevice
    {
        void SetSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp, VpnSiteStatus status, SslErrorCode error, int protocolVersion = 0);
        /// <summary>
        /// Returning false ends the site's packet loop and closes its tunnel.
        /// </summary>
        bool WritePacket(byte[] packet, int len);
        void SendTo(string site, string message);
        /// <summary>
        /// Called when a site's dynamic routes change.
        /// </summary>
        void Restart();
    }
}
