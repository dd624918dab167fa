using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The user's password expires soon.
    /// </summary>
    [DataContract]
    public class PasswordWarningContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        /// <summary>
        /// As the controller sent it.
        /// </summary>
        [DataMember(Name = "expires")]
        public string Expires { get; set; }
    }
}
