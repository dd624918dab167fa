using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// One identity provider as the controller lists it (R2, R3).
    /// </summary>
    [DataContract]
    public class IdentityProviderContract
    {
        [DataMember(Name = "id")]
        public Guid Id { get; set; }

        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "displayName")]
        public string DisplayName { get; set; }

        /// <summary>
        /// "Credentials", "Certificate" or "Saml".
        /// </summary>
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "default")]
        public bool Default { get; set; }
    }
}
