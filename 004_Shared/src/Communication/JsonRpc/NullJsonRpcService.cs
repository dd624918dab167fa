using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// Service for a connection that only sends requests and exposes no methods.
    /// </summary>
    public class NullJsonRpcService : IJsonRpcService
    {
        public void on_error(long code, string message)
        {
        }
    }
}
