/*
 * Wraps a message of the day so login can pass it to the caller as a consumable.
 */
using Shared.Client.Logic.Components.Remedy.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class MotdConsumable : IConsumable
    {
        public MotdConsumable(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
    }
}
