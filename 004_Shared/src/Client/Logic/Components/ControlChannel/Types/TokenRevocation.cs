/*
 * Token action of type Revocation that carries a token id, a reason text and an integer time left.
 * ToString shows only the id and type and leaves out the reason and time left.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class TokenRevocation : ITokenAction
    {
        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public string TokenId { get; set; }
        public string Reason { get; set; }
        public int TimeLeft { get; set; }

        public ControlChannelType Type => ControlChannelType.Revocation;

        public override string ToString() => $"TokenId: {TokenId}, Type: {Type}";
    }
}
