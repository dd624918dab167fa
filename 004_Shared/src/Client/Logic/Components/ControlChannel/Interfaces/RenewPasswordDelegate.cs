using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raised when a gateway asks for the password.
    /// </summary>
    public delegate void RenewPasswordDelegate(RemedyEnterPassword enterPassword);
}
