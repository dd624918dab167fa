/*
 * Exception with a required message and an optional inner exception; it adds no fields or behavior
 * to Exception.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message) : base(message)
        {
        }

        public UntrustedClaimsTokenInvalidException(string message, Exception innerException) : base(message,
            innerException)
        {
        }
    }
}
