/*
 * Lets the user pick an identity provider. The contract lists the provider names, the default and
 * the current list selection. Three entry points end the same way, by storing a provider name and
 * calling SubmitWithLinks: a UI Submit, a response contract, and ServiceResponse from the
 * configurator.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Service.AppConnection.Contracts;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
  public class IdentityProviderAction : LoginAction<LiveIdentityProviderContract>
  {
    // All ip state
    public List<IdentityProvider> Providers { get; set; }

    // Selection
    public IdentityProvider SelectListProvider { get; set; }
    public string SelectedProviderName { get; set; }

    // Validation
    public string ValidationError { get; internal set; }

    public void Submit(string selectedProvider, bool gotoControllerUrl = false, bool gotoProvider = false)
    {
      SelectedProviderName = selectedProvider;
      // The selected name is stored before SubmitWithLinks sets the goto flags and submits.
      SubmitWithLinks(gotoControllerUrl, gotoProvider);
    }

    public override List<ErrorMessage> GetErrorMessages()
    {
      // Merges the inherited error with ValidationError into one list.
      return ErrorMessage.CreateErrorMessagesList(ErrorMessage, new ErrorMessage(ValidationError));
    }

    protected override void SubmitResponse(LiveIdentityProviderContract contract)
    {
      Debug.Log.Debug("provider '" + contract.SelectedProvider + "'");
      // Only GotoControllerUrl comes from the contract, so GotoProvider is reset to false.
      Submit(contract.SelectedProvider, contract.GotoControllerUrl);
    }

    public override void ServiceResponse(IConfiguratorManager configurationManager)
    {
      // Overrides the base that throws, so this action accepts the configurator's ServiceProvider
      // as its selection, with both goto flags false.
      Submit(configurationManager.ServiceProvider);
    }

    protected override LiveIdentityProviderContract CreateLoginContract()
    {
      Debug.Log.Debug("[Contract: identityProviderAction]");

      // SelectedProvider comes from SelectListProvider, not SelectedProviderName. With null
      // Providers, both Providers and DefaultProvider are null. With several defaults, Find picks
      // the first.
      return new LiveIdentityProviderContract
      {
        ValidationErrorMessage = ValidationError,
        Providers = Providers?.Select(p => p.GetName()).ToArray(),
        DefaultProvider = Providers?.Find(p => p.Default)?.GetName(),
        SelectedProvider = SelectListProvider?.GetName()
      };
    }
  }
}
