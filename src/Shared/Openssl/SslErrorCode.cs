namespace Shared.Openssl
{
    /// <summary>
    /// Connection errors of the shim. In proxy mode they are reported to the client as the site error code,
    /// so a rejected CA and a rejected client certificate carry the driver's codes for them (8 and BadCertificate).
    /// </summary>
    public enum SslErrorCode
    {
        NO_ERROR = 0,
        /// <summary>
        /// OK is an alias of NO_ERROR; both are 0.
        /// </summary>
        OK = NO_ERROR,
        ERR_CONNECT_GENERIC_ERROR = 1,
        ERR_CONNECT_DECODE_ERROR = 2,
        ERR_CONNECT_SSL_ERROR = 3,
        ERR_CONNECT_NAME_ERROR = 6,
        ERR_CONNECT_TIMEOUT_ERROR = 7,
        ERR_CONNECT_CA_CERT_ERROR = 8,
        /// <summary>
        /// The numbers are not contiguous. Each value must keep the code the driver reports for it.
        /// </summary>
        ERR_CONNECT_SPA_ERROR = 10,
        ERR_CONNECT_CLIENT_CERT_ERROR = 13
    }
}
