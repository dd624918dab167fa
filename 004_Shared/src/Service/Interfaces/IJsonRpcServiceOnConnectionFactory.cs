using Shared.Communication.JsonRpc.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Gives each accepted connection its own service object.
    /// </summary>
    public interface IJsonRpcServiceOnConnectionFactory
    {
        IJsonRpcService CreateService();
    }
}
