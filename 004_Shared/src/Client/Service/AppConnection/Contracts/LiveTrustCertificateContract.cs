/*
 * Login step of type "trustCertificate" with the certificate name and fingerprint and flags for
 * trusting it and switching controller. The attributes are fully qualified because the file
 * imports no namespaces.
 */
namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveTrustCertificateContract : LiveLoginContract
  {
    [System.Runtime.Serialization.DataMember(Name = "switchController")]
    public bool SwitchController;

    [System.Runtime.Serialization.DataMember(Name = "certificateFingerprint")]
    public string CertificateFingerprint;

    [System.Runtime.Serialization.DataMember(Name = "certificateName")]
    public string CertificateName;

    [System.Runtime.Serialization.DataMember(Name = "trustCertificate")]
    public bool TrustCertificate;

    public override string Type
    {
      get { return "trustCertificate"; }
    }
  }
}
