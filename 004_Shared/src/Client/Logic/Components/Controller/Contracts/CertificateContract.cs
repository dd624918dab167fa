using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A certificate as the controller sends it: the CA (base64 DER) for R1 and R10, the signed
    /// VPN certificate (PEM) for R6.
    /// </summary>
    [DataContract]
    public class CertificateContract
    {
        [DataMember(Name = "certificate")]
        public string Certificate { get; set; }
    }
}
