/*
 * Exposes a JSON-RPC "update" method that passes the given path to Installer.RunFromPath and
 * returns its result.
 */
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;

namespace Windows.Updater.Service
{
	public class ClientJsonRpcService : IJsonRpcService
	{
		private readonly Installer _installer;

		public ClientJsonRpcService(Installer installer)
		{
			_installer = installer;
		}

		public void on_error(long code, string message)
		{
		}

		public bool update(string path)
		{
			return _installer.RunFromPath(path);
		}
	}
}
