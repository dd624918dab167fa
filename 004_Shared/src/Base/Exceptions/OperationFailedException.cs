/*
 * Exception type that carries a message and, through the second constructor, an inner exception as
 * its cause.
 */
using System;

namespace Shared.Base.Exceptions
{
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message) : base(message)
        {
        }

        public OperationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
