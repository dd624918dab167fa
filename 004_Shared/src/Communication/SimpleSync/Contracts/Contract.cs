/*
 * JSON shapes for SimpleSync messages: every message carries a "type" field, and BaseContract adds
 * the target "url" and its "data".
 */
using System.Runtime.Serialization;

namespace Shared.Communication.SimpleSync.Contracts
{
    [DataContract]
    public class Contract
    {
        [DataMember(Name = "type")] public string Type;
    }

    [DataContract]
    public class BaseContract : Contract
    {
        [DataMember(Name = "url")] public string Url;

        [DataMember(Name = "data")] public object Data;
    }
}
