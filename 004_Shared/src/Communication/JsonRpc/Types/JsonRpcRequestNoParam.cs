/*
 * JSON-RPC request contract with a method, an id and version "2.0", but no params member at all.
 */
using System.Runtime.Serialization;

namespace Shared.Communication.JsonRpc.Types
{
    [DataContract]
    public class JsonRpcRequestNoParam
    {
        [DataMember]
        public string method;

        [DataMember]
        public int id;

        [DataMember]
        public string jsonrpc = "2.0";
    }
}
