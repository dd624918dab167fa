/*
 * Base class for login steps. A subclass builds its own contract in CreateLoginContract, and
 * CreateContract then stamps the shared login fields onto it. SubmitWithLinks records the
 * navigation flags before submitting. ServiceResponse, reached directly or through PlapResponse,
 * throws unless a subclass overrides it. The onboarding variant throws a different exception.
 */
using System;
using Shared.Service.Exceptions;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Client.Url;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public abstract class LoginAction<TContract> : Action<TContract>, ILoginAction
      where TContract : LiveLoginContract
  {
    public bool GotoProvider { get; set; }
    public bool GotoControllerUrl { get; set; }
    public bool GotoAuthentication { get; set; }
    public string IdentityProviderName { get; set; }
    public Uri ControllerUrl { get; set; }
    public bool Authenticating { get; set; }
    /// <summary>
    /// Wizard stays enabled unless a caller turns it off.
    /// </summary>
    public bool WizardEnabled { get; set; } = true;

    public void SubmitWithLinks(bool gotoControllerUrl, bool gotoProvider = false)
    {
      GotoControllerUrl = gotoControllerUrl;
      GotoProvider = gotoProvider;
      Submit();
    }

    internal override TContract CreateContract()
    {
      var contract = CreateLoginContract();
      contract.IdentityProviderName = IdentityProviderName;
      // A controller URL already set by the subclass wins. Only when it is null is the formatted
      // ControllerUrl used.
      contract.InputtedControllerUrl = contract.InputtedControllerUrl ?? UrlFormatter.UserifyControllerUrl(ControllerUrl);
      contract.Authenticating = Authenticating;
      contract.WizardEnabled = WizardEnabled;

      return contract;
    }

    protected abstract TContract CreateLoginContract();

    /// <summary>
    /// Forwards to ServiceResponse, so an override there also changes this path.
    /// </summary>
    public void PlapResponse(IConfiguratorManager configurationManager)
    {
      ServiceResponse(configurationManager);
    }

    public virtual void ServiceResponse(IConfiguratorManager configurationManager)
    {
      // Default for login steps that cannot be completed from the configurator.
      throw new ProviderNotSupportedException("Identity provider is not supported");
    }
  }

  public abstract class OnboardingLoginAction<TContract> : LoginAction<TContract>
    where TContract : LiveLoginContract
  {
    /// <summary>
    /// Onboarding steps reject this path with their own exception type, so a subclass must override
    /// again to support it.
    /// </summary>
    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
      throw new OnboardingProviderNotSupportedException("On-boarding with two-factor authentication is not supported");
    }
  }
}
