namespace Shared.Client.Logic.Components.Ui.Types
{
    /// <summary>
    /// An error split by where it is shown: globally for the whole prompt or locally at the input
    /// field, plus optional extra details.
    /// </summary>
    public class UiError
    {
        public ErrorMessage GlobalError { get; }
        public ErrorMessage LocalError { get; }
        public string ExtraMessage { get; }

        public UiError(ErrorMessage globalError, ErrorMessage localError, string extraMessage = null)
        {
            GlobalError = globalError;
            LocalError = localError;
            ExtraMessage = extraMessage;
        }

        /// <summary>
        /// The local error when it has text, otherwise the global one, which may be null.
        /// </summary>
        public ErrorMessage IfLocalOtherwiseGlobalError()
        {
            return ErrorMessage.HasError(LocalError) ? LocalError : GlobalError;
        }

        /// <summary>
        /// The global error when it has text, otherwise the local one, which may be null.
        /// </summary>
        public ErrorMessage IfGlobalOtherwiseLocalError()
        {
            return ErrorMessage.HasError(GlobalError) ? GlobalError : LocalError;
        }

        public override string ToString()
        {
            return $"GlobalError: {GlobalError}, LocalError: {LocalError}, ExtraMessage: {ExtraMessage}";
        }
    }
}
