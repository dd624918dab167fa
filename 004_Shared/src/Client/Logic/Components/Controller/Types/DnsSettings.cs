/*
 * Holds DNS servers, search domains and a flag for blocking local DNS requests, all settable only
 * through the constructor. The lists are kept by reference, so their contents can still change.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public struct DnsSettings
    {
        public List<string> DnsServers { get; private set; }
        public List<string> DnsSearchDomains { get; private set; }
        public bool BlockLocalDnsRequests { get; private set; }
        public DnsSettings(List<string> servers, List<string> searchDomains, bool blockLocalDnsRequests)
        {
            DnsServers = servers;
            DnsSearchDomains = searchDomains;
            BlockLocalDnsRequests = blockLocalDnsRequests;
        }
    }
}
