/*
 * IOException subtype for certificate failures, so IOException handlers catch it too.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class CertificateInvalidException : IOException
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }
    }
}
