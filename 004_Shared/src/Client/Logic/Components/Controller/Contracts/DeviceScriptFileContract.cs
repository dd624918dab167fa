using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device script's file (R13).
    /// </summary>
    [DataContract]
    public class DeviceScriptFileContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        /// <summary>
        /// The file as base64.
        /// </summary>
        [DataMember(Name = "content")]
        public string Content { get; set; }
    }
}
