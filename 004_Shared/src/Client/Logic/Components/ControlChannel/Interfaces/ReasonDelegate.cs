using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raised when a gateway asks the user for a reason.
    /// </summary>
    public delegate void ReasonDelegate(RemedyReason remedyReason);
}
