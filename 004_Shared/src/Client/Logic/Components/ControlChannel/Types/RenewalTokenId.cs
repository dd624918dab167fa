/*
 * Control channel action of type Renewal that wraps a raw token string without parsing it.
 * ToString prints the raw value.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RenewalTokenId : IControlChannelAction
    {
        public RenewalTokenId(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        public ControlChannelType Type => ControlChannelType.Renewal;

        public override string ToString() => $"[RenewalTokenId: Token '{Raw}']";
    }
}
