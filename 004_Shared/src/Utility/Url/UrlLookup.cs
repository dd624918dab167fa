/*
 * Replaces a URL's host with an IP address. A literal IP is kept as it is; a name is resolved with
 * a ten-second limit and its first address is used. All resolved addresses come back through ips,
 * and any failure is logged and gives null.
 */
using System;
using System.Net;

namespace Shared.Utility.Url
{
    public static class UrlLookup
    {
        public static Uri Lookup(Uri url, out IPAddress[] ips)
        {
            ips = null;
            try
            {
                var hostname = url.Host;
                Debug.Log.Info("Resolving hostname '" + hostname + "'");

                // if it is already an ip return it
                if (IPAddress.TryParse(hostname, out IPAddress ip))
                {
                    ips = new []{ip};
                }
                else
                {   // lookup the name
                    DNSLookup.Resolve(hostname, 10, out IPHostEntry host);
                    // The first address is taken as given, whether IPv4 or IPv6. An empty list
                    // throws, and the catch below handles it.
                    hostname = host.AddressList[0].ToString(); // Use the first ip.
                    ips = host.AddressList;
                }

                // And register the uri with the ip address.
                return new UriBuilder(url) {Host = hostname}.Uri;
            }
            catch (AggregateException e)
            {
                // A DNS task failure arrives wrapped, so the inner exception's message is the one
                // that is logged.
                Debug.Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.InnerException?.Message);
            }
            catch (Exception e)
            {
                Debug.Log.Warn("Lookup of '" + url?.Host + "' failed: " + e.Message);
            }
            return null;
        }

        public static Uri Lookup(Uri url)
        {
            IPAddress[] ips;
            return Lookup(url, out ips);
        }
    }
}
