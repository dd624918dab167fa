namespace Shared.Communication.JsonRpc.Interfaces
{
    /// <summary>
    /// A service whose public methods are called by name over JSON-RPC. Errors that answer no
    /// pending request are handed to on_error.
    /// </summary>
    public interface IJsonRpcService
    {
        void on_error(long code, string message);
    }
}
