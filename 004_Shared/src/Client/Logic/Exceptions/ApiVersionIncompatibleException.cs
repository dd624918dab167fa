using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The other side speaks an API version this client cannot use.
    /// </summary>
    public class ApiVersionIncompatibleException : Exception
    {
        public ApiVersionIncompatibleException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
