/*
 * Carries a controller password warning and its expiry, both as strings, to the caller through the
 * login consumables list.
 */
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class PasswordWarningConsumable : IConsumable
    {
        public PasswordWarningConsumable(string message, string expires)
        {
            Expires = expires;
            Message = message;
        }

        public string Message { get; set; }
        public string Expires { get; set; }
    }
}
