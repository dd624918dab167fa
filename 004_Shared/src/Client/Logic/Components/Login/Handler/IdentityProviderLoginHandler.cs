/*
 * Lets the user pick the identity provider for the connected controller, or picks one
 * automatically. CheckPrerequisites must run first: it fetches the provider list into _providers
 * and turns fetch failures into ErrorMessageException. DefaultActionData and FindProvider look
 * names up in that list before falling back to a single fetch by name from the controller. A
 * provider named in a login profile is taken straight away; otherwise the preselection comes from
 * the preferred or previously selected provider read from settings at construction. Choosing a
 * provider copies the stored settings into it, saves it and finishes with SelectedProvider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.Extensions;
using Shared.Openssl.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class IdentityProviderLoginHandler : LoginHandler<IdentityProviderAction>
    {
        private readonly IControllerLoginApi _controllerLoginApi;
        private readonly ISettingsManager _settingsManager;

        /// <summary>
        /// Null until CheckPrerequisites has fetched the list.
        /// </summary>
        private List<IdentityProvider> _providers;
        /// <summary>
        /// Read once in the constructor, so later changes in settings are not seen by this handler.
        /// </summary>
        private readonly IdentityProvider _storedProvider;

        private readonly string _preferredProvider;
        private readonly LoginData _loginData;

        /// <summary>
        /// Uses a fresh action object.
        /// </summary>
        public IdentityProviderLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISettingsManager settingsManager, LoginData loginData)
            : this(new IdentityProviderAction(), actionCenter, controllerLoginApi, settingsManager, loginData)
        {
        }
        
        public IdentityProviderLoginHandler(IdentityProviderAction action, IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi, ISettingsManager settingsManager, LoginData loginData)
            : base(action, actionCenter)
        {
            _controllerLoginApi = controllerLoginApi;
            _settingsManager = settingsManager;
            _preferredProvider = _settingsManager.PreferredProvider;
            _storedProvider = _settingsManager.GetSelectedProvider();
            _loginData = loginData;
        }

        public override void CheckPrerequisites()
        {
            // Retrieve and validate identity provider
            try
            {
                // Only these three exception types are translated into user messages; any other
                // exception passes through unchanged.
                _providers = _controllerLoginApi.GetProviders();
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error($"Incompatible API version with controller '{_loginData.ControllerUrl}'. Details: {e.Message}]");
                throw new ErrorMessageException(DisplayMessages.ApiIncompatibleError, false);
            }
            catch (CertificateInvalidException e)
            {
                Log.Error($"SSL certificate of controller {_loginData.ControllerUrl} was not accepted. Details: {e.Message}");
                throw new ErrorMessageException(DisplayMessages.InvalidCertificateError, true);
            }
            catch (IOException e)
            {
                Log.Error($"Retrieving providers from controller '{_loginData.ControllerUrl}' has failed. Details: {e.Message}");
                throw new ErrorMessageException(e.Message, false);
            }

            SetProviderDefaultOptions(_providers);
        }

        private void SetProviderDefaultOptions(List<IdentityProvider> providers)
        {
            // A null list is tolerated, and only providers implementing IRememberMe receive the
            // default remember-me setting.
            foreach (var provider in providers ?? new List<IdentityProvider>())
            {
                (provider as IRememberMe)?.SetRememberMe(_settingsManager.DefaultRememberMe);
            }
        }

        protected override void DefaultActionData(IdentityProviderAction action)
        {
            action.Providers = _providers;
            // Relies on the controller step having set the controller in the shared login data.
            action.ControllerUrl = _loginData.ControllerUrl.Url;

            // Check if we have a login profile and therefore can skip the provider selection
            if (_loginData.IdentityProviderName != null)
            {
                var profileProvider = FindProvider(_loginData.IdentityProviderName); // Provider guid in login profile are not consistent with provider guid retrieved from controller, so try using provider name
                if (profileProvider != null)
                {
                    // A profile provider finishes the step immediately, so nothing below runs.
                    HandleProfileProvider(action, profileProvider);
                    return;
                }
            }

            IdentityProvider selectedProvider = null;
            if (_storedProvider != null)
            {
                // The stored provider is matched by its name first, then by its display name.
                selectedProvider = FindProvider(_storedProvider.Name) ?? FindProvider(_storedProvider.DisplayName);
            }
            var hasSelectedProvider = selectedProvider != null;

            var preferredProvider = FindProvider(_preferredProvider);
            var hasPreferredProvider = preferredProvider != null;

            // The preferred provider wins in service mode or when the stored one is not found; for
            // example, with both found outside service mode the stored provider is preselected,
            // while in service mode the preferred one is.
            if ((hasPreferredProvider && _settingsManager.IsService) || (hasPreferredProvider && !hasSelectedProvider))
            {
                action.SelectListProvider = preferredProvider;
            }
            else if (hasSelectedProvider)
            {
                action.SelectListProvider = selectedProvider;
            }
            else
            {
                action.SelectListProvider = null;
            }
        }

        protected override string AutoLoginText(IdentityProviderAction action)
        {
            return DisplayMessages.AutoLoginIdpStatusMessage;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            // Decided from settings alone: a stored selection or a preferred provider name.
            return _storedProvider != null || !string.IsNullOrEmpty(_preferredProvider);
        }

        protected override void RemoveErrorMessages(IdentityProviderAction action)
        {
            // Nothing to do here
        }

        protected override void HandleInput(IdentityProviderAction action)
        {
            // Validate identity provider
            IdentityProvider provider;
            try
            {
                // A typed name takes precedence over the list selection; the lookup may contact
                // the controller, so its exceptions are caught and shown as an internal error.
                provider = !string.IsNullOrEmpty(action.SelectedProviderName)
                        ? FindProvider(action.SelectedProviderName)
                        : action.SelectListProvider;
            }
            catch (Exception e)
            {
                Log.Error($"Validating identity provider '{action.SelectedProviderName}' has failed. Reason: {e.Message}");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
                return;
            }

            if (provider == null)
            {
                // With no typed name and no selection the method returns without finishing or
                // requesting input.
                if (action.SelectedProviderName == null)
                {
                    return;
                }

                Log.Info($"Provider '{action.SelectedProviderName}' could not be found.");
                // An unknown name is shown as a validation error and input is requested again.
                action.ValidationError = DisplayMessages.InvalidIdentityProvider;
                RequestNewInput(action);
                return;
            }

            action.SelectListProvider = provider;
            // Settings of the previously stored provider are copied in before the saved selection
            // is replaced.
            provider.CopySettings(_storedProvider);
            _loginData.IdentityProvider = provider;
            _settingsManager.SetSelectedProvider(provider);
            ActionCenter.IdentityProviderName = provider.DisplayName;

            Log.Info($"Provider '{provider.DisplayName}' selected.");
            Finish(LoginState.SelectedProvider);
        }

        /// <summary>
        /// Same steps as a successful HandleInput, but the profile name is consumed so a later
        /// Start does not skip selection again, and GotoAuthentication makes Start return without
        /// waiting for input.
        /// </summary>
        private void HandleProfileProvider(IdentityProviderAction action, IdentityProvider provider)
        {
            action.SelectListProvider = provider;
            provider.CopySettings(_storedProvider);
            _loginData.IdentityProvider = provider;

            _settingsManager.SetSelectedProvider(provider);
            ActionCenter.IdentityProviderName = provider.DisplayName;

            // Consume profile provider
            _loginData.IdentityProviderName = null;
            action.GotoAuthentication = true;
 
            Log.Info($"Provider '{provider.DisplayName}' selected from LoginProfile.");
            Finish(LoginState.SelectedProvider);
        }

        private IdentityProvider FindProvider(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            // The fetched list is searched by any of a provider's names first; only on a miss is
            // the controller asked, and the result may still be null.
            return _providers?.GetProviderFromAnyName(name) ??
                   _controllerLoginApi.FetchIdentityProviderByName(name);
        }

        protected override void HandleCancel(IdentityProviderAction action)
        {
            // Cancelling returns to the controller-address step.
            Finish(LoginState.ControllerUrl);
        }
    }
}
