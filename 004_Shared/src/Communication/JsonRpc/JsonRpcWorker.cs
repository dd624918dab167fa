/*
 * Runs a JSON-RPC 2.0 endpoint over an ITextMessageCommunication. One thread reads messages and
 * sorts them into calls, results and errors, while any thread may send requests and notifications.
 * An outgoing request gets an increasing id and a TaskCompletionSource that waits in
 * _pendingRequests until the matching result or error removes and completes it. Incoming calls are
 * chained onto _dispatch so they run one after another on the task pool, are found on the service
 * by reflection, and are bound from positional or named params. When reading fails, Dispose closes
 * the channel, fails every pending request with IOException and raises OnDisconnected once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.JsonRpc.Types;
using Shared.Communication.Rpc;
using Shared.Communication.Rpc.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Shared.Utility.Thread;

namespace Shared.Communication.JsonRpc
{
    /// <summary>
    /// JSON-RPC 2.0 in both directions on one text channel, one JSON object per message. Calls
    /// from the peer go to the public methods of the service, a '.' in the method name read as
    /// '_', and are handled in order away from the reading thread.
    /// </summary>
    public class JsonRpcWorker : IRpcCommunication
    {
        /// <summary>
        /// Standard JSON-RPC error codes, sent back for an unknown or main-connection-only method,
        /// for params that cannot be bound, and for a method that throws.
        /// </summary>
        private const int MethodNotFound = -32601;
        private const int InvalidParams = -32602;
        private const int ServerError = -32000;

        private readonly IJsonRpcService _service;
        private readonly ITextMessageCommunication _communication;
        private readonly string _debugName;
        /// <summary>
        /// When false, methods marked AllowOnlyOnMainConnection are answered as not found.
        /// </summary>
        private readonly bool _isMainConnection;
        /// <summary>
        /// Requests sent but not yet answered, by id. Whoever removes an entry completes it, so a
        /// result, an error and Dispose never complete the same request twice.
        /// </summary>
        private readonly ConcurrentDictionary<int, RpcRequestBase> _pendingRequests = new ConcurrentDictionary<int, RpcRequestBase>();
        /// <summary>
        /// Stops two threads from interleaving their JSON on the channel.
        /// </summary>
        private readonly object _sendLock = new object();
        /// <summary>
        /// Tail of the chain of incoming calls; each new call continues from it, so calls run in
        /// arrival order, one at a time. Only the reading thread replaces it.
        /// </summary>
        private Task _dispatch = Task.CompletedTask;
        /// <summary>
        /// Last id handed out; the first request gets 1.
        /// </summary>
        private int _nextId;
        /// <summary>
        /// 0 while running, 1 once Dispose has begun; set with Interlocked.Exchange so the body of
        /// Dispose runs only once.
        /// </summary>
        private int _disposed;

        public event RpcDisconnectedDelegate OnDisconnected;

        public JsonRpcWorker(IJsonRpcService service, ITextMessageCommunication communication, string debugName, bool isMainConnection = false)
        {
            _service = service;
            _communication = communication;
            _debugName = debugName;
            _isMainConnection = isMainConnection;
        }

        public void Start()
        {
            // Runs the read loop on its own long-lived thread named after the connection;
            // StartBlocking runs the same loop on the caller's thread.
            LongThread.Run(StartBlocking, $"{_debugName} JsonRpcWorker");
        }

        /// <summary>
        /// Reads until the connection is lost, then fails every pending request and disposes.
        /// </summary>
        public void StartBlocking()
        {
            // Checked before each read, so once Dispose has run the loop stops before reading
            // again.
            while (_disposed == 0)
            {
                string message;
                try
                {
                    message = _communication.ReadMessage();
                }
                catch (Exception e)
                {
                    // Any read failure counts as the end of the connection.
                    Log.Debug($"Reading '{_debugName}' ended: {e.Message}");
                    break;
                }

                HandleMessage(message);
            }

            // If another thread already disposed, the _disposed check makes this call return
            // without repeating anything.
            Dispose();
        }

        public T Request<T>(string method, params object[] args)
        {
            // The args array becomes the JSON params array, and the call blocks until an answer
            // arrives or the connection is lost.
            return Wait(Send<T>(method, id => new JsonRpcRequest {method = method, parameters = args, id = id}));
        }

        public T RequestWithObject<T>(string method, object parameters = null)
        {
            return Wait(RequestWithObjectTask<T>(method, parameters));
        }

        /// <summary>
        /// The answer. A lost connection fails with its IOException, which the callers catch; an
        /// error answer fails with an AggregateException holding the RpcException.
        /// </summary>
        private static T Wait<T>(Task<T> task)
        {
            try
            {
                // Blocks the calling thread until the reading thread completes the request or
                // Dispose fails it.
                return task.Result;
            }
            catch (AggregateException e) when (e.InnerException is IOException)
            {
                // Rethrows the IOException itself with its original stack trace, so callers catch
                // IOException rather than AggregateException.
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        public Task<T> RequestWithObjectTask<T>(string method, object parameters)
        {
            // A null parameters object selects the JsonRpcRequestNoParam message, which is given
            // only the method and id.
            return parameters == null
                ? Send<T>(method, id => new JsonRpcRequestNoParam {method = method, id = id})
                : Send<T>(method, id => new JsonRpcRequest {method = method, parameters = parameters, id = id});
        }

        public void Notification(string method, object parameters = null)
        {
            // Notifications carry no id, so nothing enters _pendingRequests and no answer is
            // awaited.
            SendMessage(new JsonRpcNotification {method = method, parameters = parameters});
        }

        public void Dispose()
        {
            // Only the first caller gets past here; later calls, including the one at the end of
            // StartBlocking, return at once.
            if (Interlocked.Exchange(ref _disposed, 1) == 1)
            {
                return;
            }

            _communication.Dispose();
            // Each pending request fails with IOException, which Wait rethrows as is to blocked
            // callers.
            foreach (var id in _pendingRequests.Keys)
            {
                if (_pendingRequests.TryRemove(id, out var request))
                {
                    request.TrySetException(new IOException("Connection lost."));
                }
            }

            // Raised once per worker, after the pending requests have been failed.
            OnDisconnected?.Invoke();
        }

        private Task<T> Send<T>(string method, Func<int, object> createMessage)
        {
            // Interlocked so concurrent senders get distinct ids.
            var id = Interlocked.Increment(ref _nextId);
            var request = new RpcRequest<T> {Id = id, Method = method, TaskCompletion = new TaskCompletionSource<T>()};
            // Registered before sending, so an answer arriving quickly on the reading thread
            // already finds the entry.
            _pendingRequests[id] = request;
            try
            {
                SendMessage(createMessage(id));
            }
            catch (Exception e)
            {
                // A send that throws fails the task with that exception, so the request does not
                // stay pending.
                _pendingRequests.TryRemove(id, out _);
                request.TrySetException(e);
            }

            return request.TaskCompletion.Task;
        }

        private void SendMessage(object message)
        {
            // Serialized outside the lock; only the write to the channel is serialized between
            // threads.
            var json = Serializer.ToJson(message);
            Log.Trace($"Sending on '{_debugName}': {json}");
            lock (_sendLock)
            {
                _communication.SendMessage(json);
            }
        }

        private void HandleMessage(string message)
        {
            Log.Trace($"Received on '{_debugName}': {message}");
            JObject json;
            try
            {
                json = JObject.Parse(message);
            }
            catch (Exception e)
            {
                Log.Warn($"Ignoring malformed message on '{_debugName}': {e.Message}");
                return;
            }

            // A method member marks a call from the peer. Otherwise the message answers one of our
            // requests, and an error object takes precedence over result.
            if (json["method"] != null)
            {
                // ContinueWith runs even after the previous task faulted, so one failing call does
                // not block later ones.
                _dispatch = _dispatch.ContinueWith(_ => HandleCall(json));
            }
            else if (json["error"] is JObject error)
            {
                HandleError(json["id"], error);
            }
            else
            {
                HandleResult(json["id"], json["result"]);
            }
        }

        private void HandleResult(JToken id, JToken result)
        {
            // Results with no id, a null id, or an id that is already completed or was never sent
            // are logged and dropped.
            if (id == null || id.Type == JTokenType.Null || !_pendingRequests.TryRemove(id.Value<int>(), out var request))
            {
                Log.Warn($"Result for no pending request on '{_debugName}'");
                return;
            }

            object value = result;
            // A scalar or missing result is unwrapped to its plain value, so a JSON 5 arrives as
            // JValue.Value rather than as a JValue.
            if (result == null || result is JValue)
            {
                value = (result as JValue)?.Value;
            }
            else if (request.GetResultType() == typeof(object[]))
            {
                // Arrays and objects are passed on as JToken, except when object[] is expected, in
                // which case the token goes through Serializer.SingleOrArrayHack first.
                value = Serializer.SingleOrArrayHack(result);
            }

            request.TrySetResult(value);
        }

        private void HandleError(JToken id, JObject error)
        {
            // An id that is not an integer, such as a string or null, leaves Id empty, so the
            // error cannot match a pending request; Code is 0 when absent.
            var rpcError = new RpcError
            {
                Id = id?.Type == JTokenType.Integer ? id.Value<int>() : (int?) null,
                Code = error.Value<long?>("code") ?? 0,
                Message = error.Value<string>("message")
            };
            if (rpcError.Id.HasValue && _pendingRequests.TryRemove(rpcError.Id.Value, out var request))
            {
                request.TrySetException(new RpcException(rpcError));
                return;
            }

            // Errors that match no pending request go to the service's on_error.
            _service.on_error(rpcError.Code, rpcError.Message);
        }

        private void HandleCall(JObject call)
        {
            var id = call["id"];
            // A missing or null id makes the call a notification: it runs but gets no answer, not
            // even an error.
            var isRequest = id != null && id.Type != JTokenType.Null;
            // Example: a method named "a.b" is looked up as a_b.
            var name = call.Value<string>("method").Replace('.', '_');
            // There is no overload resolution: the first public instance method of that name that
            // reflection returns is used.
            var method = _service.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == name);
            try
            {
                if (method == null || (method.GetCustomAttribute<AllowOnlyOnMainConnectionAttribute>()?.AllowOnlyOnMainConnection == true && !_isMainConnection))
                {
                    Log.Warn($"Method '{name}' not found on '{_debugName}'");
                    SendError(isRequest, id, MethodNotFound, "Method not found");
                    return;
                }

                object[] arguments;
                try
                {
                    arguments = BindParameters(method, call["params"]);
                }
                catch (Exception e)
                {
                    SendError(isRequest, id, InvalidParams, "Invalid params: " + e.Message);
                    return;
                }

                object result;
                try
                {
                    // Exceptions thrown inside the method arrive wrapped in
                    // TargetInvocationException; the inner message goes back as a server error.
                    result = method.Invoke(_service, arguments);
                }
                catch (TargetInvocationException e)
                {
                    var inner = e.InnerException ?? e;
                    Log.Warn($"Method '{name}' failed on '{_debugName}': {inner.Message}");
                    SendError(isRequest, id, ServerError, inner.Message);
                    return;
                }

                if (isRequest)
                {
                    // The answer echoes the caller's id token exactly as it was received, whether
                    // string or number.
                    SendMessage(new {id, result, jsonrpc = "2.0"});
                }
            }
            catch (Exception e)
            {
                // Failures while answering are only logged, and the dispatch chain continues.
                Log.Warn($"Could not answer '{name}' on '{_debugName}': {e.Message}");
            }
        }

        private void SendError(bool isRequest, JToken id, long code, string message)
        {
            // Notifications never get an error answer.
            if (isRequest)
            {
                SendMessage(new {id, error = new JsonRpcRequestError {code = code, message = message}, jsonrpc = "2.0"});
            }
        }

        /// <summary>
        /// Positional params are bound by index, named params by parameter name (kebab case where
        /// the method asks for it). A single JSON parameter with no matching name gets the whole
        /// object; missing parameters get their default.
        /// </summary>
        private static object[] BindParameters(MethodInfo method, JToken parameters)
        {
            var parameterInfos = method.GetParameters();
            // JsonCase on the method switches named lookup to the ToKebabCase form of each
            // parameter name.
            var kebabCase = method.GetCustomAttribute<JsonCase>()?.Type == JsonCase.CaseType.KebabCase;
            var arguments = new object[parameterInfos.Length];
            for (var i = 0; i < parameterInfos.Length; i++)
            {
                var info = parameterInfos[i];
                JToken token;
                if (parameters is JArray array)
                {
                    // Example: params [1] for a method (int a, int b = 7) gives a = 1, and
                    // ToArgument gives b its default of 7.
                    token = i < array.Count ? array[i] : null;
                }
                else if (parameters is JObject named)
                {
                    var name = kebabCase ? info.Name.ToKebabCase() : info.Name;
                    var value = Serializer.GetPropertyValue(named, name);
                    // Serializer.GetPropertyValue may return a JToken or a plain value; a plain
                    // value is wrapped in a JValue.
                    token = value as JToken ?? (value == null ? null : new JValue(value));
                    // Example: a method with one JObject parameter x, called with {"a":1}, finds
                    // no "x" and receives the whole {"a":1} object.
                    if (token == null && parameterInfos.Length == 1 && typeof(JToken).IsAssignableFrom(info.ParameterType))
                    {
                        token = named;
                    }
                }
                else
                {
                    // A scalar params value goes to the first parameter only; with no params at
                    // all, every parameter gets its default.
                    token = i == 0 ? parameters : null;
                }

                arguments[i] = ToArgument(token, info);
            }

            return arguments;
        }

        private static object ToArgument(JToken token, ParameterInfo info)
        {
            // Missing or JSON null gives the declared default, else the type's default: 0 for int,
            // null for string.
            if (token == null || token.Type == JTokenType.Null)
            {
                if (info.HasDefaultValue)
                {
                    return info.DefaultValue;
                }

                return info.ParameterType.IsValueType ? Activator.CreateInstance(info.ParameterType) : null;
            }

            // An object parameter receives the plain value of a scalar rather than the JValue.
            if (token is JValue value && info.ParameterType == typeof(object))
            {
                return value.Value;
            }

            // Parameters typed as JToken, JObject or JArray receive the token as it is.
            if (info.ParameterType.IsInstanceOfType(token))
            {
                return token;
            }

            // Everything else is converted by Json.NET, which can throw; that surfaces to the
            // caller as Invalid params.
            return token.ToObject(info.ParameterType);
        }
    }
}
