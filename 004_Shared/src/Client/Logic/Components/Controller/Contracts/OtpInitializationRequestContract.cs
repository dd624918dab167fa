using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Asks for an OTP seed for a remedy (R11).
    /// </summary>
    [DataContract]
    public class OtpInitializationRequestContract
    {
        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }

        /// <summary>
        /// The credentials provider's password, or null for other providers.
        /// </summary>
        [DataMember(Name = "userPassword")]
        public string UserPassword { get; set; }
    }
}
