/*
 * Control channel action of type Revocation that wraps a raw token string without parsing it.
 * ToString prints the raw value.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class RevocationTokenId : IControlChannelAction
    {
        public RevocationTokenId(string raw)
        {
            Raw = raw;
        }

        public string Raw { get; set; }

        public ControlChannelType Type => ControlChannelType.Revocation;

        public override string ToString() => $"[RevocationTokenId: Token '{Raw}']";
    }
}
