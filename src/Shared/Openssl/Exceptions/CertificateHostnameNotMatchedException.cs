/*
 * Raised for the name-mismatch connect error code, with a fixed English message.
 */
namespace Shared.Openssl.Exceptions
{
    public class CertificateHostnameNotMatchedException : CertificateInvalidException
    {
        public CertificateHostnameNotMatchedException() : base("Hostname doesn't match the server's certificate.")
        {
        }
    }
}
