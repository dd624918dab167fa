using System;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller.Exceptions
{
    /// <summary>
    /// The controller refused a RADIUS challenge answer (401 or 500 while a state was set): the
    /// challenge starts again. ExtraMessage is the controller's message, or null.
    /// </summary>
    public class RadiusReinitializeException : Exception
    {
        public string ExtraMessage { get; }

        public RadiusReinitializeException(HttpException innerException, string extraMessage)
            : base(innerException.Message, innerException)
        {
            ExtraMessage = extraMessage;
        }
    }
}
