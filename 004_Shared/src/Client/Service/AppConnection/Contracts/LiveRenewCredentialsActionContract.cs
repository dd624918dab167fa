/*
 * Action of type "renewCredentials" with a name and a time-left count. Password serializes under
 * the capitalized key "Password", and ToString is inherited, so the password is not printed.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveRenewCredentialsActionContract : LiveActionContract
  {
    [DataMember(Name = "name")]
    public string Name;

    [DataMember(Name = "Password")]
    public string Password;

    [DataMember(Name = "timeLeft")]
    public int TimeLeft;
    
    public override string Type
    {
      get { return "renewCredentials"; }
    }

    public LiveRenewCredentialsActionContract(string name, int timeLeft)
    {
      TimeLeft = timeLeft;
      Name = name;
    }

  }
}
