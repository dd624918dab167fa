/*
 * Hands out a callback that stores one asynchronous result, then lets a caller block until the
 * result arrives and read it. CreateRequest returns CollectResult as that callback, and the
 * callback copies the result under _requestLock and signals _waitForResult. A caller waits with
 * WaitForResult or polls ResultCollected, then calls GetResult, which clears the stored value so
 * each result is read once.
 */
using System;
using System.Threading;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler<T> : IControlChannelRequestHandler<T>
    {
        private readonly object _requestLock = new object();
        /// <summary>
        /// Auto-reset: one Set releases one WaitOne, and then the event closes again.
        /// </summary>
        private readonly AutoResetEvent _waitForResult = new AutoResetEvent(false);

        private AsyncRequestResult<T> _result;

        public Action<AsyncRequestResult<T>> CreateRequest()
        {
            return CollectResult;
        }

        private void CollectResult(AsyncRequestResult<T> requestResult)
        {
            lock (_requestLock)
            {
                Log.Debug($"Collected result '{requestResult.Result}' with exception '{requestResult.Exception}'");
                _result = new AsyncRequestResult<T>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        public T GetResult()
        {
            lock (_requestLock)
            {
                var result = _result;
                // The value is cleared before the exception check, so a stored exception is
                // consumed as well and ResultCollected turns false.
                _result = null;
                if (result.Exception != null)
                {
                    throw result.Exception;
                }
                return result.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result != null;
            }
        }

        public void WaitForResult()
        {
            _waitForResult.WaitOne();
        }
    }
}
