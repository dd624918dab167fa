/*
 * Login step of type "identityProvider" listing provider names with default and selected entries.
 * The ValidationErrorMessage field travels under the key "validationError", not under its own
 * name.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public class LiveIdentityProviderContract : LiveLoginContract
  {
    [DataMember(Name = "validationError")]
    public string ValidationErrorMessage;

    [DataMember(Name = "providers")]
    public string[] Providers;

    [DataMember(Name = "defaultProvider")]
    public string DefaultProvider;

    [DataMember(Name = "selectedProvider")]
    public string SelectedProvider;

    public override string Type
    {
      get { return "identityProvider"; }
    }
  }
}
