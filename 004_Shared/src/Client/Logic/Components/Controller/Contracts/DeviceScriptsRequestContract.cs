using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Asks for the files of the named device scripts (R13).
    /// </summary>
    [DataContract]
    public class DeviceScriptsRequestContract
    {
        [DataMember(Name = "names")]
        public List<string> Names { get; set; }
    }
}
