using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types
{
    /// <summary>
    /// A message shown to the user. A null or empty text counts as no error.
    /// </summary>
    public class ErrorMessage
    {
        public string Message { get; }

        public ErrorMessage(string message)
        {
            Message = message;
        }

        /// <summary>
        /// True only for a message that exists and has text, so it can be used as a filter such
        /// as Where(ErrorMessage.HasError).
        /// </summary>
        public static bool HasError(ErrorMessage errorMessage)
        {
            return errorMessage != null && !string.IsNullOrEmpty(errorMessage.Message);
        }

        /// <summary>
        /// Collects the given messages in order and leaves out those that carry no error.
        /// </summary>
        public static List<ErrorMessage> CreateErrorMessagesList(params ErrorMessage[] errorMessages)
        {
            if (errorMessages == null)
            {
                return new List<ErrorMessage>();
            }

            return errorMessages.Where(HasError).ToList();
        }

        public override string ToString()
        {
            return Message;
        }
    }
}
