/*
 * Opens a domain PrincipalContext for the given domain and reports true only when it names a
 * connected server; any exception while connecting is logged and returns false.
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
			catch (Exception exception)
			{
				Log.Warn($"Failed to check for connected server '{exception.Message}'");
			}

			return false;
		}
	}
}
