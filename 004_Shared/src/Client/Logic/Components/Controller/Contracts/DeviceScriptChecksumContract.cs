using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A device script the controller offers, with the hex SHA-256 (or SHA-512) of its file.
    /// </summary>
    [DataContract]
    public class DeviceScriptChecksumContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "checksum")]
        public string Checksum { get; set; }
    }
}
