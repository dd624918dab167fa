using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Provider.Contracts
{
    /// <summary>
    /// The configuration a controller URL can carry (see UrlFormatter): the identity provider to
    /// sign in with, the controller's SPA key and the SHA-256 fingerprint of its CA. Any field may
    /// be missing.
    /// </summary>
    [DataContract]
    public class UrlConfigContract
    {
        [DataMember(Name = "identityProviderName")]
        public string IdentityProviderName { get; set; }

        [DataMember(Name = "spa")]
        public SpaConfig Spa { get; set; }

        /// <summary>
        /// Kept as written in the URL; the login compares it with the certificate's fingerprint
        /// as text.
        /// </summary>
        [DataMember(Name = "caFingerprint")]
        public string CaFingerprint { get; set; }
    }
}
