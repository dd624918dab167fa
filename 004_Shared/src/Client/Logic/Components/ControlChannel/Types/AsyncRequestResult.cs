/*
 * Immutable holder for an asynchronous outcome, which is a result, an exception, or both, as given
 * by the producer.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class AsyncRequestResult<T>
    {
        public readonly Exception Exception;
        public readonly T Result;

        public AsyncRequestResult(T result, Exception exception)
        {
            Result = result;
            Exception = exception;
        }
    }
}
