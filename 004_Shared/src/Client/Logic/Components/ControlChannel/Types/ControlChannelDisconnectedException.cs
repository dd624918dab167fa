/*
 * Exception that carries a DisconnectReason, so that callers can tell API incompatibility, server
 * errors and general failures apart. The factory passes the original HTTP exception as the inner
 * exception.
 */
using System;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class ControlChannelDisconnectedException : Exception
    {
        public readonly DisconnectReason Reason;

        public ControlChannelDisconnectedException(DisconnectReason reason, string message, Exception innerException) :
            base(message, innerException)
        {
            Reason = reason;
        }

        public ControlChannelDisconnectedException(DisconnectReason reason, string message) : base(message)
        {
            Reason = reason;
        }
    }
}
