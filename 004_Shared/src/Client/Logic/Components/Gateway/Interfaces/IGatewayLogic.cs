using System;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces
{
    /// <summary>
    /// The connection to one gateway of a site, driven by polling Process. Idle once the gateway
    /// has taken the current tokens.
    /// </summary>
    public interface IGatewayLogic : IDisposable
    {
        LogicStatus Status { get; }
        string GatewayName { get; }

        void Process(Time currentTime);

        /// <summary>
        /// Lengthens the wait before the next attempt by the given seconds.
        /// </summary>
        void AddTimeoutBuffer(int timeout);

        void ChangeTimeoutBehavior(Timeout.Behavior behavior);

        /// <summary>
        /// Makes the next pass log in again.
        /// </summary>
        void ForceReconnect();
    }
}
