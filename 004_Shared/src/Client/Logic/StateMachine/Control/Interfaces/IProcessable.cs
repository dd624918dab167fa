using Shared.Base.Types;

namespace Shared.Client.Logic.StateMachine.Control.Interfaces
{
    /// <summary>
    /// A part of the client logic that the logic loop drives: it is given the current time once
    /// per pass and does whatever is due, without blocking the loop for long.
    /// </summary>
    public interface IProcessable
    {
        void Process(Time currentTime);
    }
}
