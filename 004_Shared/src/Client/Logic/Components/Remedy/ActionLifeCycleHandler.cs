using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Base of the remedy handlers. A handler turns the consumables it knows into prompts, and
    /// the logic hands each answered prompt back to Process on the logic thread.
    /// </summary>
    public abstract class ActionLifeCycleHandler
    {
        protected readonly ActionLifeCycleLogic Logic;

        protected ActionLifeCycleHandler(ActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        /// <summary>
        /// Receives every consumable the logic dispatches; types the handler does not know are
        /// ignored.
        /// </summary>
        public abstract void Consume(IConsumable consumable);

        /// <summary>
        /// Handles the user's answer to a prompt this handler requested.
        /// </summary>
        public abstract void Process(IRemedyAction action);

        /// <summary>
        /// Shows the prompt once it is registered. Handlers that must prepare it first override
        /// this.
        /// </summary>
        protected virtual void InitiateAction(IRemedyAction action)
        {
            Logic.RequestNewInput(action);
        }

        /// <summary>
        /// Registers the prompt with the logic and shows it. A prompt whose action identifier is
        /// still pending is a duplicate and is dropped. Input queues the prompt for Process and
        /// shows it as processing meanwhile; cancel removes it.
        /// </summary>
        protected void RequestAction(IRemedyAction action, string actionId = null)
        {
            if (!Logic.RegisterAction(action, actionId, this))
            {
                return;
            }

            action.OnUserInput += () =>
            {
                Logic.RequestNewInput(action, true);
                Logic.EnqueueAction(action);
            };
            action.OnCancel += () => RemoveCancelledAction(action);

            InitiateAction(action);
        }

        protected void RemoveCancelledAction(IRemedyAction action)
        {
            Log.Info($"Remedy action '{action}' has been cancelled.");
            Logic.RemoveRequest(action);
        }

        /// <summary>
        /// Shows the prompt with a check mark and without error, then lets the logic remove it
        /// after a short while.
        /// </summary>
        protected void ShowSuccessfulFeedback(IRemedyAction action)
        {
            Log.Info($"Remedy action '{action}' has been completed.");
            action.ErrorMessage = null;
            action.ShowSuccessfulCheck = true;
            Logic.RequestNewInput(action);
            Logic.RemoveAfterFeedback(action);
        }
    }
}
