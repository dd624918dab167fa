/*
 * Resolves a host name, blocking for at most timeout seconds (multiplied by 1000 for Wait) and
 * throwing IOException when the lookup takes longer.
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
            if (!task.Wait(timeout * 1000))
            {
                throw new IOException("Timeout when looking up '" + host + "'.");
            }
            // A failed lookup makes Result throw an AggregateException that wraps the DNS error.
            entry = task.Result;
        }
    }
}
