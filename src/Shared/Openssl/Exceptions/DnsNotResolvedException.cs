/*
 * IOException subtype thrown when the TLS socket cannot resolve its host.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class DnsNotResolvedException : IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
