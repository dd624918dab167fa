using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// A point in time, in seconds since the process first read the clock (in practice, its
    /// start). Monotonic: changes to the wall clock do not affect it.
    /// </summary>
    public readonly struct Time
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();

        private Time(double seconds)
        {
            Seconds = seconds;
        }

        internal double Seconds { get; }

        public static Time GetTimeInSecondsSinceStart()
        {
            return new Time(Clock.Elapsed.TotalSeconds);
        }
    }
}
