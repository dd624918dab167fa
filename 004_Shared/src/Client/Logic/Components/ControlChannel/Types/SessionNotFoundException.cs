/*
 * Parameterless exception with no message or inner exception of its own.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class SessionNotFoundException : Exception
    {
        public SessionNotFoundException()
        {
        }
    }
}
