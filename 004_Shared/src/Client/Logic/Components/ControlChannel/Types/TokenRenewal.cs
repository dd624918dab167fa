/*
 * Token action of type Renewal that pairs a token id with an integer time left. ToString shows the
 * id and type but not the time left.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRenewal : ITokenAction
    {
        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; set; }
        public int TimeLeft { get; set; }

        public ControlChannelType Type => ControlChannelType.Renewal;

        public override string ToString() => $"TokenId: {TokenId}, Type: {Type}";
    }
}
