/*
 * Abstract base for login steps. It adds flags for going back to the controller URL or the
 * provider, wizard and authenticating state, plus the provider name and the entered URL. It does
 * not set IsRemedyAction.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Service.AppConnection.Contracts
{
  public abstract class LiveLoginContract : LiveActionContract
  {
    [DataMember(Name = "gotoControllerUrl")]
    public bool GotoControllerUrl;

    [DataMember(Name = "gotoProvider")]
    public bool GotoProvider;

    [DataMember(Name = "wizardEnabled")]
    public bool WizardEnabled;

    [DataMember(Name = "identityProviderName")]
    public string IdentityProviderName;

    [DataMember(Name = "inputtedControllerUrl")]
    public string InputtedControllerUrl;

    [DataMember(Name = "authenticating")]
    public bool Authenticating;
  }
}
