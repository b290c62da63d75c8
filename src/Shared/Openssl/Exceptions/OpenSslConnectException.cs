/*
 * IOException subtype for TLS connect, send, read and generic failures.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class OpenSslConnectException : IOException
    {
        public OpenSslConnectException(string message) : base(message)
        {
        }
    }
}
