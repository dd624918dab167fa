using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raised when a gateway asks for a token to be renewed.
    /// </summary>
    public delegate void TokenRenewalDelegate(TokenRenewal tokenRenewal);
}
