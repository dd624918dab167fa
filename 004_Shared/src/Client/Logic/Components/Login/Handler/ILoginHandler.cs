using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// One step of the login sequence. LoginLogic drives it: auto login first, then Start for
    /// user input and Process for each new input, until the returned task names the next state.
    /// </summary>
    public interface ILoginHandler
    {
        /// <summary>
        /// The state to go back to when CheckPrerequisites fails.
        /// </summary>
        LoginState StateToFixPrerequisites { get; }

        /// <summary>
        /// Returns true only when the step finished without user input; loginResult then holds
        /// the next state.
        /// </summary>
        bool AutoLogin(out LoginHandlerResult loginResult, bool allowAutoLogin, bool displayAction = false);

        /// <summary>
        /// Throws ErrorMessageException when the step cannot run yet.
        /// </summary>
        void CheckPrerequisites();

        /// <summary>
        /// Asks the user for input, showing the error message if one is given. The task completes
        /// with the next state, or with NeedsProcessing when new input waits for Process.
        /// </summary>
        Task<LoginHandlerResult> Start(ErrorMessage errorMessage = null);

        /// <summary>
        /// Handles the input that made the previous task complete with NeedsProcessing.
        /// </summary>
        Task<LoginHandlerResult> Process();

        /// <summary>
        /// Ends the step with the given state, which also releases a caller waiting on the task.
        /// </summary>
        void Finish(LoginState state);
    }
}
