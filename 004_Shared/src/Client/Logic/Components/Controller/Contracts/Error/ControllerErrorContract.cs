using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    /// <summary>
    /// The body of the controller's error replies, e.g. a 401 for a wrong password or OTP.
    /// </summary>
    [DataContract]
    public class ControllerErrorContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }
    }
}
