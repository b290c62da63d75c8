/*
 * Resolves a host name with a timeout given in seconds, throwing IOException when the lookup does
 * not finish in time.
 */
using System.IO;
using System.Net;

namespace Shared.Utility.Url
{
    public static class DNSLookup
    {
        public static void Resolve(string host, int timeout, out IPHostEntry entry)
        {
            var task = Dns.GetHostEntryAsync(host);
            // Seconds become milliseconds, e.g. 10 becomes 10000; a failed lookup surfaces from
            // Wait as an AggregateException.
            if (!task.Wait(timeout * 1000))
            {
                throw new IOException($"Timeout when looking up '{host}'.");
            }

            entry = task.Result;
        }
    }
}
