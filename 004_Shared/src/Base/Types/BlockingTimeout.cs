using System;
using System.Threading;

namespace Shared.Base.Types
{
    /// <summary>
    /// A wait of fixed length that another thread can cut short. A cancel stays in force, also
    /// for waits that start later, until Reset.
    /// </summary>
    public class BlockingTimeout
    {
        private readonly object _lock = new object();
        private readonly int _milliseconds;
        private CancellationTokenSource _cancellation = new CancellationTokenSource();

        public BlockingTimeout(int milliseconds)
        {
            _milliseconds = milliseconds;
        }

        /// <summary>
        /// Blocks for the full duration. Throws OperationCanceledException when cancelled before
        /// or during the wait.
        /// </summary>
        public void Timeout()
        {
            CancellationToken token;
            lock (_lock)
            {
                token = _cancellation.Token;
            }

            if (token.WaitHandle.WaitOne(_milliseconds))
                throw new OperationCanceledException(token);
        }

        /// <summary>
        /// Ends the current wait, if any, and makes later waits end at once until Reset.
        /// </summary>
        public void Cancel()
        {
            lock (_lock)
            {
                _cancellation.Cancel();
            }
        }

        /// <summary>
        /// Re-arms after a cancel; a wait in progress that was not cancelled is unaffected.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                if (_cancellation.IsCancellationRequested)
                    _cancellation = new CancellationTokenSource();
            }
        }
    }
}
