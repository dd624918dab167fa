/*
 * Runs a one-shot System.Timers timer that raises Triggered on a timer thread. Scheduling again
 * replaces any pending timer, so repeated calls push the trigger back by a full interval.
 */
using System.Timers;

namespace Shared.Utility
{
    /// <summary>
    /// Fires Triggered once, the interval in milliseconds after ScheduleNewUpdate. When AutoSchedule
    /// is true it starts a new timer after each trigger.
    /// </summary>
    public class UpdateScheduler
    {
        private readonly object _scheduleLock = new object();

        private readonly int _interval;
        
        private Timer _timer;

        public delegate void ScheduleTriggered();
        public event ScheduleTriggered Triggered;

        public bool AutoSchedule { get; set; }

        public UpdateScheduler(int interval, bool autoSchedule = true)
        {
            _interval = interval;
            AutoSchedule = autoSchedule;
        }

        public void Reset()
        {
            StopScheduledUpdate();
        }

        private void StopScheduledUpdate()
        {
            lock (_scheduleLock)
            {
                if (_timer == null) return;
                // Unhooking before the timer is dropped means this timer object no longer calls
                // NotifyTriggered.
                _timer.Elapsed -= NotifyTriggered;
                _timer.Stop();
                _timer = null;
            }
        }

        public void ScheduleNewUpdate()
        {
            lock (_scheduleLock)
            {
                // StopScheduledUpdate takes the same lock again, which is fine because C# locks
                // are re-entrant on one thread.
                StopScheduledUpdate();

                // AutoReset false makes each timer fire once; repetition comes only from
                // NotifyTriggered scheduling again.
                _timer = new Timer { AutoReset = false };
                _timer.Elapsed += NotifyTriggered;
                _timer.Interval = _interval;
                _timer.Enabled = true;
            }
        }

        private void NotifyTriggered(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // Handlers run before the next timer is made, so with AutoSchedule the gap between
            // triggers is the handler's run time plus the interval.
            Triggered?.Invoke();
            if (AutoSchedule)
            {
                ScheduleNewUpdate();
            }
        }
    }
}
