// Stands in for System.DirectoryServices.AccountManagement, which Mono does not ship: a domain
// context is bound by opening a TCP connection to the domain's LDAP port (389), and the server
// that answered is reported as ConnectedServer.
using System.Net.Sockets;

namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// A context bound to a domain. The name is the domain's DNS name, or "host:port"; the
    /// constructor throws when no server answers on that port within the timeout.
    /// </summary>
    public class PrincipalContext : IDisposable
    {
        private const int LdapPort = 389;
        private const int ConnectTimeout = 5000;

        public PrincipalContext(ContextType contextType, string name)
        {
            var separator = name.LastIndexOf(':');
            var host = separator < 0 ? name : name.Substring(0, separator);
            var port = separator < 0 ? LdapPort : int.Parse(name.Substring(separator + 1));

            using (var client = new TcpClient())
            {
                var connecting = client.BeginConnect(host, port, null, null);
                if (!connecting.AsyncWaitHandle.WaitOne(ConnectTimeout))
                {
                    throw new TimeoutException($"The LDAP server of '{name}' did not answer.");
                }

                client.EndConnect(connecting);
                ConnectedServer = $"{client.Client.RemoteEndPoint}";
            }
        }

        /// <summary>
        /// The address and port of the LDAP server that answered.
        /// </summary>
        public string ConnectedServer { get; }

        public void Dispose()
        {
        }
    }
}
