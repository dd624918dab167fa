/*
 * Action of type "renewSaml" holding a name and a time-left count; it is not a remedy. ToString
 * yields, for example, "Id: a, ErrorMessage: , Type: renewSaml, Name: n".
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveRenewSamlActionContract : LiveActionContract
  {
    [DataMember(Name = "name")]
    public string Name;

    [DataMember(Name = "timeLeft")]
    public int TimeLeft;

    public override string Type
    {
      get { return "renewSaml"; }
    }

    public LiveRenewSamlActionContract(string name, int timeLeft)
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
