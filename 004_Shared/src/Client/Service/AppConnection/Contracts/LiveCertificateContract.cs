/*
 * Login step of type "certificate" that lists certificate names and carries a selected index,
 * which defaults to 0.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveCertificateContract : LiveLoginContract
  {
    [DataMember(Name = "certificates")]
    public string[] Certificates;

    [DataMember(Name = "selectedCertificateIndex")]
    public int SelectedCertificateIndex;

    public override string Type
    {
      get { return "certificate"; }
    }
  }
}
