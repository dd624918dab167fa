using System;

namespace Shared.Base.Types
{
    /// <summary>
    /// A polled timeout in seconds, checked against the Time passed in. A backoff instance (one
    /// made with a larger maxSeconds) doubles its interval on each activation that follows an
    /// activation without an Inactive in between, up to maxSeconds; made Inactive, it starts
    /// again from the initial interval. Safe to use from several threads.
    /// </summary>
    public class Timeout
    {
        /// <summary>
        /// How HasTimedOut answers: Normal once the interval has elapsed, Inactive always,
        /// ForceNeverTimeout never.
        /// </summary>
        public enum Behavior
        {
            Normal,
            Inactive,
            ForceNeverTimeout,
        }

        private readonly object _lock = new object();
        private readonly int _seconds;
        private readonly int _maxSeconds;
        private readonly Behavior _initialBehavior;
        private Behavior _behavior;
        private int _interval;
        private int _buffer;
        private Time _start;

        /// <summary>
        /// A timeout whose interval is always the given number of seconds, counted from
        /// construction until the first activation.
        /// </summary>
        public Timeout(int seconds, Behavior behavior) : this(seconds, seconds, behavior)
        {
        }

        /// <summary>
        /// A backoff timeout: starts at seconds and doubles on each consecutive activation, up to
        /// maxSeconds.
        /// </summary>
        public Timeout(int seconds, int maxSeconds, Behavior behavior)
        {
            _seconds = seconds;
            _maxSeconds = Math.Max(seconds, maxSeconds);
            _initialBehavior = behavior;
            Reset();
        }

        /// <summary>
        /// Setting it changes only the behaviour; the running interval is kept.
        /// </summary>
        public Behavior TimeoutBehavior
        {
            get
            {
                lock (_lock)
                {
                    return _behavior;
                }
            }
            set
            {
                lock (_lock)
                {
                    _behavior = value;
                }
            }
        }

        /// <summary>
        /// When a Normal timeout is found elapsed, the interval restarts at currentTime and the
        /// buffer is used up, so a timeout that is only polled fires once per interval.
        /// </summary>
        public bool HasTimedOut(Time currentTime)
        {
            lock (_lock)
            {
                if (_behavior == Behavior.Inactive) return true;
                if (_behavior == Behavior.ForceNeverTimeout) return false;

                if (currentTime.Seconds < _start.Seconds + _interval + _buffer) return false;

                _start = currentTime;
                _buffer = 0;
                return true;
            }
        }

        /// <summary>
        /// Starts a new interval at currentTime. A backoff timeout that was still Normal (the
        /// previous attempt was not followed by Inactive) doubles its interval first; otherwise
        /// the interval goes back to the initial one.
        /// </summary>
        public void ActivateTimeout(Time currentTime, Behavior behavior)
        {
            lock (_lock)
            {
                _interval = _behavior == Behavior.Normal ? (int)Math.Min(2L * _interval, _maxSeconds) : _seconds;
                _start = currentTime;
                _behavior = behavior;
            }
        }

        /// <summary>
        /// Lengthens the running Normal interval, or the next one when none is running, by the
        /// given seconds. Buffers add up and are used up when that interval elapses.
        /// </summary>
        public void AddTimeoutBuffer(int seconds)
        {
            lock (_lock)
            {
                _buffer += seconds;
            }
        }

        /// <summary>
        /// Returns to the state right after construction: initial behaviour and interval, no
        /// buffer, and the interval counted from now.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _behavior = _initialBehavior;
                _interval = _seconds;
                _buffer = 0;
                _start = Time.GetTimeInSecondsSinceStart();
            }
        }
    }
}
