/*
 * Lets a caller block until a thread started by LongThread finishes, logging before and after the
 * join at trace level.
 */
using System.Threading;

namespace Shared.Utility.Thread
{
    public class LongThreadHandle
    {
        private readonly System.Threading.Thread _thread;

        public LongThreadHandle(System.Threading.Thread thread)
        {
            _thread = thread;
        }
        public void Wait()
        {
            Debug.Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} ...");
            _thread.Join();
            Debug.Log.Trace($"Waiting for thread #{_thread.ManagedThreadId} DONE...");
        }
    }
}
