using System.Collections.Generic;
using Shared.Client.Logic.Components.Ui.Interfaces;

namespace Shared.Client.Logic.Components.Ui.Actions
{
    /// <summary>
    /// The prompts waiting for the user, oldest first. Each action is held once, and a repeated
    /// request keeps its place. Safe to use from several threads.
    /// </summary>
    public class PendingActions
    {
        private readonly List<IAction> _actions = new List<IAction>();
        private readonly object _lock = new object();

        /// <summary>
        /// Appends the action unless it is already pending; returns whether it was appended.
        /// </summary>
        public bool Add(IAction action)
        {
            lock (_lock)
            {
                if (_actions.Contains(action))
                {
                    return false;
                }

                _actions.Add(action);
                return true;
            }
        }

        /// <summary>
        /// Returns whether the action was pending.
        /// </summary>
        public bool Remove(IAction action)
        {
            lock (_lock)
            {
                return _actions.Remove(action);
            }
        }

        /// <summary>
        /// Returns whether anything was pending.
        /// </summary>
        public bool Clear()
        {
            lock (_lock)
            {
                var hadActions = _actions.Count > 0;
                _actions.Clear();
                return hadActions;
            }
        }

        /// <summary>
        /// A copy, so callers may enumerate it while actions are added or removed.
        /// </summary>
        public List<IAction> ToList()
        {
            lock (_lock)
            {
                return new List<IAction>(_actions);
            }
        }
    }
}
