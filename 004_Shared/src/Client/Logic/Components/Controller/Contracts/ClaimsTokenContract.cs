using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A new claims token (R9, R12, R14).
    /// </summary>
    [DataContract]
    public class ClaimsTokenContract
    {
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }
    }
}
