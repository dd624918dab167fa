/*
 * Login step of type "credentials" carrying a username, password, remember-me choice, credential
 * storage availability and its own error message. It inherits the navigation flags of
 * LiveLoginContract.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveCredentialProviderContract : LiveLoginContract
  {
    [DataMember(Name = "credentialsErrorMessage")]
    public string CredentialsErrorMessage;

    [DataMember(Name = "username")]
    public string Username;

    [DataMember(Name = "password")]
    public string Password;

    [DataMember(Name = "rememberMe")]
    public bool RememberMe;

    [DataMember(Name = "credentialStorageAvailable")]
    public bool CredentialStorageAvailable;

    public override string Type
    {
      get { return "credentials"; }
    }
  }
}
