using System;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Debug;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Asks the user for what an identity provider needs to sign in again, and works on that
    /// provider itself, so the result is in Provider when the callback runs. At most one prompt is
    /// open at a time; an answered prompt is kept, so that a failed sign-in can show its error
    /// there and be answered again.
    /// </summary>
    public abstract class ProviderHandler
    {
        protected readonly IActionCenterProvider ActionCenter;

        private IAction _prompt;
        private System.Action<ErrorMessage> _showPromptError;
        private Action _releasePrompt;

        protected ProviderHandler(IActionCenterProvider actionCenter, IdentityProvider provider)
        {
            ActionCenter = actionCenter;
            Provider = provider;
        }

        public IdentityProvider Provider { get; }

        /// <summary>
        /// Gets the provider ready to sign in and then calls done. With renewal the user is asked
        /// to renew even if the provider holds what it needs; without it, done runs at once when
        /// it does. timeLeft (seconds) is shown in the prompt.
        /// </summary>
        public abstract void RenewToken(int timeLeft, Action done, bool renewal);

        /// <summary>
        /// The prompt for a gateway's demand to re-enter the password, in the form of this
        /// provider.
        /// </summary>
        public abstract IRemedyAction CreateEnterPasswordAction(string message, RemedyProperties remedyProperties);

        /// <summary>
        /// Shows the error in the prompt and asks again, also when the prompt was answered
        /// already. Without a prompt it is only logged.
        /// </summary>
        public void DisplayErrorMessage(ErrorMessage errorMessage)
        {
            if (_prompt == null)
            {
                Log.Info($"No renewal prompt open for '{Provider.GetName()}' to show the error: {errorMessage?.Message}");
                return;
            }

            _showPromptError(errorMessage);
            ActionCenter.RequestNewInput(_prompt);
        }

        /// <summary>
        /// Closes the prompt. The callback given to RenewToken is not called any more.
        /// </summary>
        public virtual void CleanUp()
        {
            ClosePrompt();
        }

        /// <summary>
        /// Shows the prompt in place of any open one, with onInput and onCancel attached to its
        /// answer until it is closed.
        /// </summary>
        protected void OpenPrompt<TContract>(Components.Ui.ProviderActions.Action<TContract> prompt, Action onInput, Action onCancel)
            where TContract : LiveActionContract
        {
            ClosePrompt();

            prompt.OnUserInput += onInput;
            prompt.OnCancel += onCancel;
            _prompt = prompt;
            _showPromptError = error => prompt.ErrorMessage = error;
            _releasePrompt = () =>
            {
                prompt.OnUserInput -= onInput;
                prompt.OnCancel -= onCancel;
            };
            ActionCenter.RequestNewInput(prompt);
        }

        /// <summary>
        /// Takes the answered prompt off the screen but keeps it for DisplayErrorMessage.
        /// </summary>
        protected void HidePrompt()
        {
            ActionCenter.RemoveRequest(_prompt);
        }

        /// <summary>
        /// Takes the prompt off the screen for good.
        /// </summary>
        protected void ClosePrompt()
        {
            if (_prompt == null)
            {
                return;
            }

            var prompt = _prompt;
            _prompt = null;
            _releasePrompt();
            ActionCenter.RemoveRequest(prompt);
        }
    }
}
