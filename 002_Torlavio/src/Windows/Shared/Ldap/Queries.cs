/*
 * Checks whether a domain can be reached by opening a domain PrincipalContext and testing whether
 * it names a connected server. Any exception, such as an unreachable domain, is logged as a
 * warning and yields false.
 */
using System;
using System.DirectoryServices.AccountManagement;
using Shared.Debug;

namespace Windows.Shared.Ldap
{
    public static class Queries
    {
        public static bool IsConnected(string domain)
        {
            try
            {
                Log.Debug($"Query if LDAP is connected to domain '{domain}'");
                using (var context = new PrincipalContext(ContextType.Domain, domain))
                {
                    Log.Debug($"Connected to '{context.ConnectedServer}'");
                    return !string.IsNullOrEmpty(context.ConnectedServer);
                }
            }
            catch (Exception e)
            {
                Log.Warn($"Failed to check for connected server '{e.Message}'");
            }

            return false;
        }
    }
}
