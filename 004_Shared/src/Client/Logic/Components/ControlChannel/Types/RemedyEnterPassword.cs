/*
 * Remedy action of type RenewPassword that carries a message, remedy properties and an action
 * identifier. The properties are fixed at construction, while the message and identifier stay
 * settable.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyEnterPassword : IRemedyControlChannelAction
    {
        public string Message { get; set; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; set; }

        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        public ControlChannelType Type => ControlChannelType.RenewPassword;

        /// <summary>
        /// The action identifier is left out of the text.
        /// </summary>
        public override string ToString()
            => $"[RemedyEnterPassword: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
