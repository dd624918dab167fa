/*
 * Handles enter-password remedies for identity providers that accept credentials, SAML tokens or
 * certificate-signed data. Consume asks Logic for a provider handler, which builds the
 * provider-specific action, and remembers that provider in _provider. Process dispatches on the
 * action type. Each handler builds an EnterPasswordInfo and passes it to ValidateEnterPassword,
 * which shows success or asks for input again with the error. The SAML path creates a second
 * provider handler from the stored provider to renew the token, and releases it through
 * CleanUpProviderHandler.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Remedy
{
    public class PasswordRemedyHandler : ActionLifeCycleHandler
    {
        /// <summary>
        /// Only the SAML path assigns this field. It is cleaned up before a new handler is created,
        /// after the token is read, and when the user cancels.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Overwritten by each Consume call, so it always holds the provider of the most recent
        /// enter-password remedy.
        /// </summary>
        private IdentityProvider _provider;


        public PasswordRemedyHandler(ActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable consumable)
        {
            var remedy = consumable as RemedyEnterPassword;

            if (remedy != null)
            {
                // If no handler can be created for the provider id, the remedy is dropped without
                // any UI request.
                var providerHandler = Logic.CreateProviderHandler(remedy.RemedyProperties.ProviderId);

                if (providerHandler == null)
                {
                    return;
                }

                _provider = providerHandler.Provider;
                // The handler chooses the concrete action type, which decides the Process branch
                // taken later.
                var enterPasswordAction = providerHandler.CreateEnterPasswordAction(remedy.Message, remedy.RemedyProperties);
                RequestAction(enterPasswordAction, remedy.ActionIdentifier);

                enterPasswordAction.OnCancel += CleanUpProviderHandler;
            }
        }
        private void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        /// <summary>
        /// Any earlier SAML handler is released first, so at most one is held in _providerHandler.
        /// </summary>
        private void HandleEnterPasswordSamlResult(EnterPasswordSamlAction action)
        {
            CleanUpProviderHandler();

            _providerHandler = Logic.CreateProviderHandlerFromProvider(_provider);

            //saml handler already checks if token is still valid
            _providerHandler?.RenewToken(0, () =>
            {
                var provider = _providerHandler?.Provider as SamlProvider;
                // A missing token clears the handler and shows an internal error so the user can
                // try again.
                if (provider?.Token == null)
                {
                    CleanUpProviderHandler();

                    action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                    Logic.RequestNewInput(action);
                    return;
                }

                var info = EnterPasswordInfo.Saml(action.RemedyProperties, provider.Token);
                // The handler is released before validation because only the token string is still
                // needed.
                CleanUpProviderHandler();
                ValidateEnterPassword(action, info);
            }, false);
        }

        private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
        {
            var info = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
            ValidateEnterPassword(credentialsAction, info);
        }

        private void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificateAction)
        {
            try
            {
                // CreateSignedDataFunction runs here, so signing errors are raised inside this try
                // block.
                var info = EnterPasswordInfo.Certificate(
                    certificateAction.RemedyProperties,
                    certificateAction.CreateSignedDataFunction());

                ValidateEnterPassword(certificateAction, info);
            }
            catch (System.Security.Cryptography.CryptographicException e)
            {
                certificateAction.ErrorMessage = new ErrorMessage(e.Message);
                Logic.RequestNewInput(certificateAction);
            }
        }

        private void ValidateEnterPassword(
            IRemedyAction enterPasswordAction,
            EnterPasswordInfo enterPasswordInfo)
        {
            ErrorMessage errorMessage;
            // On failure, Logic's out error message is shown on the same action and input is
            // requested again.
            if (Logic.ValidateEnterPassword(enterPasswordInfo, out errorMessage))
            {
                ShowSuccessfulFeedback(enterPasswordAction);
            }
            else
            {
                enterPasswordAction.ErrorMessage = errorMessage;
                Logic.RequestNewInput(enterPasswordAction);
            }
        }

        /// <summary>
        /// The three checks are independent ifs. An action matching none of the types is ignored.
        /// </summary>
        public override void Process(IRemedyAction action)
        {
            var enterPasswordCredentialsAction = action as EnterPasswordCredentialsAction;
            if (enterPasswordCredentialsAction != null)
            {
                HandleEnterPasswordCredentialResult(enterPasswordCredentialsAction);
            }

            var enterPasswordSamlAction = action as EnterPasswordSamlAction;
            if (enterPasswordSamlAction != null)
            {
                HandleEnterPasswordSamlResult(enterPasswordSamlAction);
            }

            var enterPasswordCertificateAction = action as EnterPasswordCertificateAction;
            if (enterPasswordCertificateAction != null)
            {
                HandleEnterPasswordCertificateResult(enterPasswordCertificateAction);
            }
        }
    }
}
