using System.Runtime.Serialization;

namespace Shared.Client.Service
{
    /// <summary>
    /// What the identity provider posts back to the client: the form field SAMLResponse.
    /// </summary>
    [DataContract]
    public class SamlTokenContract
    {
        [DataMember(Name = "SAMLResponse")]
        public string SAMLResponse { get; set; }
    }
}
