/*
 * Sends the client's requests to the service over an IRpcCommunication. Each method maps to one
 * remote method name: setTaskResult, ready, logout, getStatus or shutdown.
 */
using Shared.Client.Service.AppConnection.Contracts.Incoming;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection
{
    public class ClientLiveSender
    {
        private readonly IRpcCommunication _rpc;

        public ClientLiveSender(IRpcCommunication rpc)
        {
            _rpc = rpc;
        }

        public void SetTaskResult(string id, object data)
        {
            // Pairs the task id with the UI's answer, so the service can hand the result to the
            // pending action that has that id.
            var contract = new ActionResultLiveContract { Id = id, Result = data };
            _rpc.RequestWithObject<object>("setTaskResult", contract);
        }

        public void Ready()
        {
            _rpc.Request<object>("ready");
        }

        public void Logout()
        {
            _rpc.RequestWithObject<object>("logout", null);
        }

        public Contracts.LiveUiContract GetAppStatus()
        {
            return _rpc.RequestWithObject<Contracts.LiveUiContract>("getStatus", null);
        }

        public bool Exit()
        {
            _rpc.RequestWithObject<object>("shutdown", null);
            // Returns true once the shutdown request call returns; the reply itself is discarded.
            return true;
        }
    }
}
