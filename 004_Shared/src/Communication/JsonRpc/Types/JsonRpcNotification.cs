/*
 * Data contract for a JSON-RPC notification, with a method and params and version "2.0", but no
 * id.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.JsonRpc.Types
{
    [DataContract]
    internal class JsonRpcNotification
    {
        [DataMember(Name = "params")]
        public object parameters;

        [DataMember]
        public string method;

        [DataMember]
        public string jsonrpc = "2.0";
    }
}
