namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Errors the VPN driver reports, in <see cref="SiteStatus.ErrorCode"/> and in its error notification.
    /// The codes follow the connection errors (Shared.Openssl.SslErrorCode), which share the same numbers.
    /// </summary>
    public enum VpnDriverError
    {
        /// <summary>
        /// These values are compared with the driver's numeric ErrorCode, so they must keep the
        /// connection-error numbers.
        /// </summary>
        CertificateExpired = 12,
        BadCertificate = 13,
        CertificateRevoked = 14
    }
}
