using Shared.Client.Service.AppConnection.Contracts.Incoming;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection
{
    /// <summary>
    /// The serialized names are the keys the service expects for a login request.
    /// </summary>
    [DataContract]
    class CredentialContract
    {
        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "providerName")]
        public string ProviderName { get; set; }
    }

    /// <summary>
    /// Thin client for service RPC calls. Each method sends one named request through the supplied
    /// RPC channel.
    /// </summary>
    public class ClientLiveSender
    {
        private readonly IRpcCommunication _rpc;

        public ClientLiveSender(IRpcCommunication rpc)
        {
            _rpc = rpc;
        }

        public void SetTaskResult(string id, object data)
        {
            var contract = new ActionResultLiveContract { Id = id, Result = data };
            _rpc.RequestWithObject<object>("setTaskResult", contract);
        }

        public void SetControllerUrl(string controllerUrl)
        {
            _rpc.RequestWithObject<object>("setControllerUrl", controllerUrl);
        }
        
        public void Login(string username, string password, string providerName)
        {
            var contract = new CredentialContract()
            {
                Username = username,
                Password = password,
                ProviderName = providerName
            };
            _rpc.RequestWithObject<object>("login", contract);
        }

        public void Ready()
        {
            _rpc.Request<object>("ready");
        }

        public void Logout()
        {
            _rpc.RequestWithObject<object>("logout", null);
        }

        public Contracts.LiveAppStatusContract GetAppStatus()
        {
            // The call blocks until the service answers with its status.
            var status = _rpc.RequestWithObject<Contracts.LiveAppStatusContract>("getAppStatus", null);
            return status;
        }

        public bool Exit()
        {
            _rpc.RequestWithObject<object>("exit", null);
            // Returns true as soon as the request is sent; the service's reply is not inspected.
            return true;
        }
    }
}
