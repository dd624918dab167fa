using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// Raised when a gateway has removed the session.
    /// </summary>
    public delegate void SessionRemovedDelegate(SessionRemoved sessionRemoved);
}
