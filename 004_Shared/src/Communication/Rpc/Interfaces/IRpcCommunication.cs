/*
 * Common shape of an RPC connection. In JsonRpcWorker, Start reads on its own thread and
 * StartBlocking reads on the caller's. Requests either block for a typed answer or return a task,
 * and OnDisconnected fires when the connection ends.
 */
using System;
using System.Threading.Tasks;

namespace Shared.Communication.Rpc.Interfaces
{
    public delegate void RpcDisconnectedDelegate();

    /// <summary>
    /// Both directions of a request/response connection.
    /// </summary>
    public interface IRpcCommunication : IDisposable
    {
        event RpcDisconnectedDelegate OnDisconnected;

        void Start();

        void StartBlocking();

        T Request<T>(string method, params object[] args);

        T RequestWithObject<T>(string method, object parameters = null);

        Task<T> RequestWithObjectTask<T>(string method, object parameters);
    }
}
