using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;
using Shared.FIDO2;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Remedy
{
    /// <summary>
    /// Shows the remedies and notices of one signed-in session. Consumables are queued and, on
    /// the logic thread, given to the OTP, password, password-warning and reason handlers; a
    /// message of the day or a display message is shown here and closed on any answer. Answered
    /// prompts are queued too and processed by their handler on the logic thread.
    /// </summary>
    public class ActionLifeCycleLogic : IRemedyConsumer
    {
        /// <summary>
        /// How long a prompt that succeeded keeps showing its check mark before it is removed.
        /// </summary>
        private const int SuccessfulFeedbackSeconds = 3;

        private readonly object _lock = new object();
        private readonly IdentityProvider _identityProvider;
        private readonly IActionCenterProvider _actionCenter;
        private readonly IRemedyActionHandler _actionHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly List<ActionLifeCycleHandler> _handlers;

        private readonly Queue<IConsumable> _queuedConsumables = new Queue<IConsumable>();
        private readonly Queue<IRemedyAction> _queuedActions = new Queue<IRemedyAction>();
        /// <summary>
        /// Every prompt that is shown, with the handler that processes it; null for a message
        /// that only needs to be closed.
        /// </summary>
        private readonly Dictionary<IRemedyAction, ActionLifeCycleHandler> _pendingActions = new Dictionary<IRemedyAction, ActionLifeCycleHandler>();
        private readonly Dictionary<IRemedyAction, string> _actionIdentifiers = new Dictionary<IRemedyAction, string>();
        /// <summary>
        /// Prompts that succeeded, each removed when its timeout has passed.
        /// </summary>
        private readonly Dictionary<IRemedyAction, Timeout> _finishedActions = new Dictionary<IRemedyAction, Timeout>();
        /// <summary>
        /// Each message of the day is shown once per session, although every entitlement update
        /// delivers it again.
        /// </summary>
        private readonly HashSet<string> _shownMessagesOfTheDay = new HashSet<string>();

        public IFIDO2Communication FIDO2Communication { get; }

        public ActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenterProvider actionCenter, IRemedyActionHandler actionHandler,
            IUntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory, IFIDO2Communication fido2Communication)
        {
            _identityProvider = identityProvider;
            _actionCenter = actionCenter;
            _actionHandler = actionHandler;
            _providerHandlerFactory = providerHandlerFactory;
            FIDO2Communication = fido2Communication;

            _handlers = new List<ActionLifeCycleHandler>
            {
                new OtpRemedyHandler(this),
                new PasswordRemedyHandler(this),
                new PasswordWarningRemedyHandler(this),
                new ReasonRemedyHandler(this, untrustedClaimsHandler)
            };
        }

        /// <summary>
        /// A null list, as left by a login without message of the day or warning, adds nothing.
        /// </summary>
        public void Consume(List<IConsumable> consumables)
        {
            if (consumables == null)
            {
                return;
            }

            foreach (var consumable in consumables)
            {
                Consume(consumable);
            }
        }

        /// <summary>
        /// May be called from any thread; the consumable is dispatched by the next Process.
        /// </summary>
        public void Consume(IConsumable consumable)
        {
            if (consumable == null)
            {
                return;
            }

            Log.Debug($"Queueing consumable '{consumable}'.");
            lock (_lock)
            {
                _queuedConsumables.Enqueue(consumable);
            }
        }

        /// <summary>
        /// Runs on the logic thread: dispatches the queued consumables, processes the answered
        /// prompts in the order they were queued, then removes the successful prompts whose check
        /// mark has been shown long enough.
        /// </summary>
        public void Process(Time currentTime)
        {
            foreach (var consumable in DequeueAll(_queuedConsumables))
            {
                Dispatch(consumable);
            }

            foreach (var action in DequeueAll(_queuedActions))
            {
                ProcessAction(action);
            }

            List<IRemedyAction> expiredActions;
            lock (_lock)
            {
                expiredActions = _finishedActions.Where(finished => finished.Value.HasTimedOut(currentTime))
                    .Select(finished => finished.Key)
                    .ToList();
            }

            foreach (var action in expiredActions)
            {
                RemoveRequest(action);
            }
        }

        /// <summary>
        /// Shows the action, or shows it again after a change. For a remedy prompt the processing
        /// flag is set to the given value, and a prompt that was already removed is not shown again,
        /// so a late answer from a worker task cannot bring it back.
        /// </summary>
        public void RequestNewInput(IAction action, bool processing = false)
        {
            var remedyAction = action as IRemedyAction;
            if (remedyAction != null)
            {
                lock (_lock)
                {
                    if (!_pendingActions.ContainsKey(remedyAction))
                    {
                        Log.Debug($"Remedy action '{remedyAction}' is no longer pending and is not shown again.");
                        return;
                    }
                }

                remedyAction.Processing = processing;
            }

            _actionCenter.RequestNewInput(action);
        }

        /// <summary>
        /// Closes the action. A remedy prompt also gives up its action identifier, so the same
        /// remedy can be shown again later, and stops its OTP task if it has one.
        /// </summary>
        public void RemoveRequest(IAction action)
        {
            var remedyAction = action as IRemedyAction;
            if (remedyAction != null)
            {
                lock (_lock)
                {
                    _pendingActions.Remove(remedyAction);
                    _actionIdentifiers.Remove(remedyAction);
                    _finishedActions.Remove(remedyAction);
                }
            }

            (action as OtpAction)?.StopTask();
            _actionCenter.RemoveRequest(action);
        }

        /// <summary>
        /// May be called from any thread; the action's handler processes it in the next Process.
        /// </summary>
        public void EnqueueAction(IRemedyAction action)
        {
            lock (_lock)
            {
                _queuedActions.Enqueue(action);
            }
        }

        public void ValidateOtp(OtpRequestInformation info, ref bool canceled)
        {
            _actionHandler.ValidateOtp(_identityProvider, info, ref canceled);
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            return _actionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage)
        {
            return _actionHandler.ValidateEnterPassword(info, out errorMessage);
        }

        /// <summary>
        /// The signed-in provider is used when the id is its own or empty, because only that
        /// instance holds the user's certificate or credentials; any other provider is fetched
        /// from the controller. Returns null when no provider can be found.
        /// </summary>
        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            IdentityProvider provider;
            if (_identityProvider != null && (providerId == Guid.Empty || providerId == _identityProvider.Id))
            {
                provider = _identityProvider;
            }
            else
            {
                try
                {
                    provider = _actionHandler.FetchIdentityProviderById(providerId);
                }
                catch (IOException e)
                {
                    Log.Error($"Fetching identity provider '{providerId}' has failed. Reason: {e.Message}");
                    return null;
                }
                catch (HttpException e)
                {
                    Log.Error($"Fetching identity provider '{providerId}' has been rejected. Reason: (HTTP {e.StatusCode}) {e.Message}");
                    return null;
                }
            }

            if (provider == null)
            {
                Log.Warn($"Identity provider '{providerId}' could not be found.");
                return null;
            }

            return CreateProviderHandlerFromProvider(provider);
        }

        public ProviderHandler CreateProviderHandlerFromProvider(IdentityProvider provider)
        {
            return provider == null ? null : _providerHandlerFactory.CreateProviderHandler(_actionCenter, provider);
        }

        /// <summary>
        /// Returns false, and registers nothing, when a prompt with the same action identifier is
        /// still pending. A null or empty identifier never counts as a duplicate.
        /// </summary>
        internal bool RegisterAction(IRemedyAction action, string actionId, ActionLifeCycleHandler handler)
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(actionId) && _actionIdentifiers.ContainsValue(actionId))
                {
                    Log.Info($"Remedy action '{actionId}' is already pending. Dropping the duplicate.");
                    return false;
                }

                _pendingActions[action] = handler;
                if (!string.IsNullOrEmpty(actionId))
                {
                    _actionIdentifiers[action] = actionId;
                }

                return true;
            }
        }

        /// <summary>
        /// Starts the time the prompt's check mark is shown; Process removes the prompt afterwards.
        /// </summary>
        internal void RemoveAfterFeedback(IRemedyAction action)
        {
            lock (_lock)
            {
                if (_pendingActions.ContainsKey(action))
                {
                    _finishedActions[action] = new Timeout(SuccessfulFeedbackSeconds, Timeout.Behavior.Normal);
                }
            }
        }

        private List<T> DequeueAll<T>(Queue<T> queue)
        {
            lock (_lock)
            {
                var items = queue.ToList();
                queue.Clear();
                return items;
            }
        }

        /// <summary>
        /// An exception is logged and does not stop the logic thread; the consumable is dropped.
        /// </summary>
        private void Dispatch(IConsumable consumable)
        {
            Log.Debug($"Dispatching consumable '{consumable}'.");
            try
            {
                switch (consumable)
                {
                    case MotdConsumable messageOfTheDay:
                        ShowMessageOfTheDay(messageOfTheDay);
                        break;
                    case RemedyDisplayMessage displayMessage:
                        RequestMessage(new DisplayMessageAction(displayMessage.Message), displayMessage.ActionIdentifier);
                        break;
                    default:
                        foreach (var handler in _handlers)
                        {
                            handler.Consume(consumable);
                        }
                        break;
                }
            }
            catch (Exception e)
            {
                Log.Error($"Handling consumable '{consumable}' has failed. Reason: {e.Message}");
            }
        }

        private void ShowMessageOfTheDay(MotdConsumable messageOfTheDay)
        {
            lock (_lock)
            {
                if (!_shownMessagesOfTheDay.Add(messageOfTheDay.Message))
                {
                    Log.Debug("Message of the day has already been shown in this session.");
                    return;
                }
            }

            RequestMessage(new MessageOfTheDayAction(messageOfTheDay.Message), null);
        }

        /// <summary>
        /// A message has no handler: any answer or cancel closes it.
        /// </summary>
        private void RequestMessage(IRemedyAction action, string actionId)
        {
            if (!RegisterAction(action, actionId, null))
            {
                return;
            }

            action.OnUserInput += () => EnqueueAction(action);
            action.OnCancel += () => RemoveRequest(action);
            RequestNewInput(action);
        }

        /// <summary>
        /// A prompt that is no longer pending is skipped, and one that already succeeded or has no
        /// handler is closed. A failing handler leaves the prompt open with an internal error.
        /// </summary>
        private void ProcessAction(IRemedyAction action)
        {
            ActionLifeCycleHandler handler;
            bool finished;
            lock (_lock)
            {
                if (!_pendingActions.TryGetValue(action, out handler))
                {
                    Log.Debug($"Remedy action '{action}' is no longer pending. Skipping it.");
                    return;
                }

                finished = _finishedActions.ContainsKey(action);
            }

            if (finished || handler == null)
            {
                RemoveRequest(action);
                return;
            }

            try
            {
                handler.Process(action);
            }
            catch (Exception e)
            {
                Log.Error($"Processing remedy action '{action}' has failed. Reason: {e.Message}");
                action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                RequestNewInput(action);
            }
        }
    }
}
