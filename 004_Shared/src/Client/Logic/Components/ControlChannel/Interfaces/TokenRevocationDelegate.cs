using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raised when a gateway reports a token as revoked.
    /// </summary>
    public delegate void TokenRevocationDelegate(TokenRevocation tokenRevocation);
}
