using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// A failure with a message for the user. A local message belongs at the input field, such as
    /// a wrong password; any other is shown for the whole prompt.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public UiError UiError { get; }

        public ErrorMessageException(string message, bool isLocal = false)
            : this(message, null, isLocal)
        {
        }

        /// <summary>
        /// The extra message carries details, such as the controller's own text, shown beside the
        /// main message.
        /// </summary>
        public ErrorMessageException(string message, string extraMessage, bool isLocal)
            : base(message)
        {
            var errorMessage = new ErrorMessage(message);
            UiError = isLocal
                ? new UiError(null, errorMessage, extraMessage)
                : new UiError(errorMessage, null, extraMessage);
        }
    }
}
