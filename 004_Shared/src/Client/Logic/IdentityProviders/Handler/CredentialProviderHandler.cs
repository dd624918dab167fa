/*
 * Builds password prompts for a CredentialProvider on top of ProviderHandler's prompt handling.
 * RenewToken either finishes at once or opens a RenewCredentialsAction and calls done only after a
 * non-empty password has been stored. CreateEnterPasswordAction supplies the remedy action that
 * asks for a password.
 */
using System;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Renews a credentials provider by asking for the password again.
    /// </summary>
    public class CredentialProviderHandler : ProviderHandler
    {
        private readonly CredentialProvider _provider;

        public CredentialProviderHandler(IActionCenterProvider actionCenter, CredentialProvider provider)
            : base(actionCenter, provider)
        {
            _provider = provider;
        }

        /// <summary>
        /// The new password replaces the held one; the user name stays.
        /// </summary>
        public override void RenewToken(int timeLeft, Action done, bool renewal)
        {
            // A first, non-renewal call needs no prompt unless the provider requires UI action;
            // done is then called right away.
            if (!renewal && !_provider.RequireUiAction())
            {
                done();
                return;
            }

            var prompt = new RenewCredentialsAction(_provider.GetName(), timeLeft);

            void HandleInput()
            {
                // An empty password keeps the same prompt open with an authentication-failed
                // error, and done is not called.
                if (string.IsNullOrEmpty(prompt.Password))
                {
                    prompt.ErrorMessage = new ErrorMessage(new AuthenticationDisplayMessages().AuthenticationFailed);
                    ActionCenter.RequestNewInput(prompt);
                    return;
                }

                // The username comes from the old credentials, or is null if there were none.
                _provider.Credentials = new Credentials(_provider.Credentials?.Username, prompt.Password);
                HidePrompt();
                done();
            }

            // Input goes to HandleInput and closing goes to the base ClosePrompt.
            OpenPrompt(prompt, HandleInput, ClosePrompt);
        }

        public override IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties)
        {
            return new EnterPasswordCredentialsAction(message, remedyProperties);
        }
    }
}
