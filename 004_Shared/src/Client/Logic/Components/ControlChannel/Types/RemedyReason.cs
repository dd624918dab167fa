/*
 * Remedy action of type Reason that carries a message, remedy properties and an action identifier,
 * all settable after construction. ToString omits the identifier.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RemedyReason : IRemedyControlChannelAction
    {
        public string Message { get; set; }
        /// <summary>
        /// Unlike the other remedy types, this one gives the properties a public setter.
        /// </summary>
        public RemedyProperties RemedyProperties { get; set; }
        public string ActionIdentifier { get; set; }

        public RemedyReason(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
            RemedyProperties = remedyProperties;
        }

        public ControlChannelType Type => ControlChannelType.Reason;

        public override string ToString() => $"[RemedyReason: Message '{Message}', RemedyProperties '{RemedyProperties}']";
    }
}
