using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raised when a gateway asks for a one-time code.
    /// </summary>
    public delegate void OtpAuthenticationDelegate(RemedyOtp remedyOtp);
}
