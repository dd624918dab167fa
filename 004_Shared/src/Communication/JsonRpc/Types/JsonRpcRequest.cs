/*
 * Data contract for a JSON-RPC request with a method, an integer id, version "2.0" and parameters
 * written under the "params" key.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.JsonRpc.Types
{
    [DataContract]
    public class JsonRpcRequest
    {
        [DataMember]
        public string method;

        [DataMember(Name = "params")]
        public object parameters;

        [DataMember]
        public int id;

        [DataMember]
        public string jsonrpc = "2.0";
    }
}
