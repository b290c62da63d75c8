/*
 * Turns one driver status report into the client's site status map. The result is a dictionary
 * with a single entry keyed by the site, holding the status name in lower case. The error name is
 * set only when there is an error, while the numeric code is always set.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Openssl;

namespace Shared.Vpn
{
    public static class SiteConfigToDeploy
    {
        /// <summary>
        /// The status of one deployed site as the client reads it from the driver.
        /// </summary>
        public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string gatewayId, string gatewayHost, string gatewayIp,
            VpnSiteStatus status, SslErrorCode error, int protocolVersion)
        {
            // For example, Up with ERR_CONNECT_CA_CERT_ERROR gives Status "up", Error
            // "ERR_CONNECT_CA_CERT_ERROR" and ErrorCode 8. NO_ERROR gives a null Error and
            // ErrorCode 0.
            return new Dictionary<string, SiteStatus>
            {
                [site] = new SiteStatus
                {
                    GatewayName = gatewayId,
                    Host = gatewayHost,
                    Ip = gatewayIp,
                    Status = status.ToString().ToLower(),
                    Error = error == SslErrorCode.NO_ERROR ? null : error.ToString(),
                    ErrorCode = (int) error,
                    ProtocolVersion = protocolVersion
                }
            };
        }
    }
}
