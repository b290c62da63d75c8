namespace Shared.Client.Tokens
{
    /// <summary>
    /// A certificate store that signs with, and exports, the certificates it holds.
    /// </summary>
    public interface ISignableSecureCertificate
    {
        /// <summary>
        /// requiresPin is an out flag that the implementation sets alongside the returned
        /// signature.
        /// </summary>
        byte[] SignSecureCertificateData(SecureCertificate certificate, byte[] data, out bool requiresPin);
        byte[] FetchSecureCertificateDer(SecureCertificate certificate);
    }
}
