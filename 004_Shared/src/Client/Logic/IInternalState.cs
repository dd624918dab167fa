using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    /// <summary>
    ///     The states modeled for the client logic.
    /// </summary>
    internal interface IInternalState
    {
        /// <summary>
        /// The connection status that is exposed while this state is active.
        /// </summary>
        ConnectionStatus ConnectionStatus { get; }
        /// <summary>
        /// Returns whether the transition to the new state was accepted.
        /// </summary>
        bool DoTransition(IInternalState newState);
        void Process(Time currentTime);
    }
}
