/*
 * Login step of type "saml" that adds only a flag for a login in progress.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveSamlProviderContract : LiveLoginContract
  {
    [DataMember(Name = "loginInProgress")]
    public bool LoginInProgress;

    public override string Type
    {
      get { return "saml"; }
    }
  }
}
