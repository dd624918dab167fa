using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The tunnel driver reports that it cannot work; the logic signs out and shows the message.
    /// </summary>
    public class TunDriverMalfunctionException : Exception
    {
        public TunDriverMalfunctionException(string message)
            : base(message)
        {
        }
    }
}
