using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Asks the controller to sign a VPN client certificate (R6) for the signed-in user.
    /// </summary>
    [DataContract]
    public class VpnCertificateRequestContract
    {
        /// <summary>
        /// The RSA public key (SubjectPublicKeyInfo PEM) the certificate is issued for.
        /// </summary>
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }
    }
}
