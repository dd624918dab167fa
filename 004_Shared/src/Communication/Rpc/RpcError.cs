/*
 * Data types for JSON-RPC traffic: errors, pending requests, notifications and results.
 * RpcRequest<T> links a request to a TaskCompletionSource and converts the raw result into T
 * before completing the task. RpcException carries an RpcError and uses its text as the message.
 */
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Communication.Rpc
{

	public class RpcError
	{
        public int? Id {
            get;
            set;
        }
		public long Code {
			get;
			set;
		}
		public string Message {
			get;
			set;
		}

		public override string ToString ()
		{
			// Id 7, Code 42 and Message "x" give "[RpcError: 7:42:x]", while a null Id prints as
			// empty: "[RpcError: :42:x]".
			return string.Format ("[RpcError: {0}:{1}:{2}]", Id, Code, Message);
		}
	}

    public abstract class RpcRequestBase
    {
        public string Method;

        public int Id;

        public object Parameters;


        public abstract bool TrySetResult(object result);

        public abstract bool TrySetException(System.Exception e);

        public abstract System.Type GetResultType();
    }

    public class RpcRequest<T> : RpcRequestBase
    {
        public T Result {
            get;
            set;
        }

        public System.Threading.Tasks.TaskCompletionSource<T> TaskCompletion {
            get;
            set;
        }

        public override bool TrySetResult(object result)
        {
            // With no task to complete, the result is neither stored nor converted, and success is
            // reported.
            if (TaskCompletion == null) return true;
            
            var success = false;
            try 
            {
                // Null, bool and string results, and object[] targets, are cast directly. Anything
                // else is turned back into text and deserialized as T, so a failed cast or parse
                // faults the task and returns false.
                if (result == null || result is bool || result is string || (typeof(T) == typeof(object[])))
                {
                    Result = (T)result;
                }
                else
                {
                    Result = Serializer.ToObject<T>(result.ToString());
                }

                success = true;
            } 
            catch (System.Exception e) 
            {
                Log.Debug("Can not set result for task. " + e.Message);
                TaskCompletion.TrySetException(e);
            }

            // Also false when the task was already completed, because TrySetResult then refuses.
            return success && TaskCompletion.TrySetResult(Result);
        }

        public override bool TrySetException(System.Exception e)
        {
            if (TaskCompletion == null) return true;

            Log.Trace(string.Format("TrySetException for request {0}", e));
            return TaskCompletion.TrySetException (e);
        }

        public override System.Type GetResultType()
        {
            return typeof(T);
        }
    }





	public class RpcNotification
	{
		public string Method;

		public object Parameters;

		public override string ToString()
		{
			return string.Format("[Notification:{0}:{1}]", Method, Parameters);
		}
	}

	public class RpcResult
	{
		public object Result;

        public int Id;

		public override string ToString()
		{
			return string.Format("[Result:{0} {1}]", Id, Result);
		}
	}

	public class RpcException: System.Exception
	{
		public RpcException(RpcError rpcError) :
			base(rpcError.ToString())
		{
			this.RpcError = rpcError;
		}

		public RpcError RpcError {
			get;
			private set;
		}
	}



}
