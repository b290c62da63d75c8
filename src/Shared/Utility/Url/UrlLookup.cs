/*
 * Replaces a URI's host with an IP address. IP literals are kept, while host names are resolved
 * through DNSLookup with a 10-second timeout and the first address is used. Any failure is logged
 * and returns null instead of throwing.
 */
using System;
using System.Net;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        public static Uri Lookup(Uri url, out IPAddress[] ips)
        {
            ips = null;
            try
            {
                var resolvedHostname = url.Host;
                Log.Info($"Resolving hostname '{resolvedHostname}'");
                if (IPAddress.TryParse(resolvedHostname, out var ipAddress))
                {
                    ips = new[] { ipAddress };
                }
                else
                {
                    DNSLookup.Resolve(resolvedHostname, 10, out var entry);
                    // The first address wins; an empty list throws, is caught below and yields
                    // null.
                    resolvedHostname = entry.AddressList[0].ToString();
                    ips = entry.AddressList;
                    Log.Info($"Resolved IPs: {ips.ToArrayString()}");
                }

                return new UriBuilder(url)
                {
                    Host = resolvedHostname
                }.Uri;
            }
            catch (AggregateException ae)
            {
                // Timeouts and DNS failures wrapped by the task wait arrive here; the inner
                // message is the useful one.
                Log.Warn($"Lookup of '{url?.Host}' failed: {ae.InnerException?.Message}");
            }
            catch (Exception e)
            {
                Log.Warn($"Lookup of '{url?.Host}' failed: {e.Message}");
            }
            return null;
        }

        public static Uri Lookup(Uri url)
        {
            return Lookup(url, out _);
        }

    }
}
