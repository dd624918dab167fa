using System.Diagnostics;

namespace Shared.Base.Types
{
    /// <summary>
    /// Measures the time from construction until Stop, for debug log lines.
    /// </summary>
    public class Timing
    {
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public void Stop()
        {
            _stopwatch.Stop();
        }

        /// <summary>
        /// The measured time in milliseconds, e.g. "42ms"; before Stop, the time so far.
        /// </summary>
        public string DiffString()
        {
            return _stopwatch.ElapsedMilliseconds + "ms";
        }
    }
}
