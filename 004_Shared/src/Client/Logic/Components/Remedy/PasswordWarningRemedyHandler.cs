/*
 * Shows a password-expiration notice built from the remedy's message and expiry. Process just
 * removes the request once the user responds, and nothing is validated.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Remedy
{
    public class PasswordWarningRemedyHandler : ActionLifeCycleHandler
    {
        public PasswordWarningRemedyHandler(ActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(Interfaces.IConsumable consumable)
        {
            var remedy = consumable as PasswordWarningConsumable;
            // Other consumable types are ignored.
            if (remedy == null) return;

            var providerAction = new PasswordExpirationAction(remedy.Message, remedy.Expires);
            // Unlike the other remedy handlers, this request passes no action identifier.
            RequestAction(providerAction);
        }

        public override void Process(IRemedyAction action)
        {
            var providerAction = action as PasswordExpirationAction;
            if (providerAction != null)
            {
                Logic.RemoveRequest(providerAction);
            }
        }
    }
}
