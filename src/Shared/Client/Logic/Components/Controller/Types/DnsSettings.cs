/*
 * Immutable bundle of DNS servers, search domains and the local DNS blocking flag.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public struct DnsSettings
    {
        public List<string> DnsServers { get; }
        public List<string> DnsSearchDomains { get; }
        public bool BlockLocalDnsRequests { get; }

        /// <summary>
        /// Stores the given list references without copying them, so later changes to those lists
        /// show through. default(DnsSettings) holds null lists and false.
        /// </summary>
        public DnsSettings(List<string> servers, List<string> searchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = servers;
            DnsSearchDomains = searchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }
    }
}
