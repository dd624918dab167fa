/*
 * Starts a named dedicated thread and returns a handle for joining it. A shared counter numbers
 * each start, for the trace logs only.
 */
using System.Threading;

namespace Shared.Utility.Thread
{
    public static class LongThread
    {
        private static int _threadCount = 0;
        private static readonly object ThreadCountLocker = new object();

        public static LongThreadHandle Run(ThreadStart func, string name)
        {
            // Generate a unique number to reference the current thread
            int threadCount;
            lock (ThreadCountLocker)
            {
                // The lock keeps two concurrent starts from reading the same number.
                threadCount = ++_threadCount;
            }

            if (Debug.Log.IsTraceEnabled) Debug.Log.Trace($"Starting thread {name} (count #{threadCount})");

            var thread = new System.Threading.Thread(func) {Name = name};
            thread.Start();

            if (Debug.Log.IsTraceEnabled) Debug.Log.Trace($"Started thread {name} (count #{threadCount}, Id:{thread.ManagedThreadId})");

            return new LongThreadHandle(thread);
        }
    }
}
