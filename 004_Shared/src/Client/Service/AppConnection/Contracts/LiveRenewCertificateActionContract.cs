/*
 * Action of type "renewCertificate" with a name and a time-left count. It derives directly from
 * LiveActionContract, so IsRemedyAction stays false. ToString appends the name to the base id,
 * error and type.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveRenewCertificateActionContract : LiveActionContract
  {
    [DataMember(Name = "name")]
    public string Name;

    [DataMember(Name = "timeLeft")]
    public int TimeLeft;

    public override string Type
    {
      get { return "renewCertificate"; }
    }

    public LiveRenewCertificateActionContract(string name, int timeLeft)
    {
      Name = name;
      TimeLeft = timeLeft;
    }

    public override string ToString()
    {
      return base.ToString() + ", Name: " + Name;
    }
  }
}
