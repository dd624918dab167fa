/*
 * Each test gets a new pipe name, a ServiceListener serving CalculatorService on it, and a started
 * JsonRpcWorker client. Dispose closes the client and then the listener. The tests check how
 * JSON-RPC calls reach the service's public methods: positional, named and object parameters,
 * errors returned as RpcException inside AggregateException, a lost connection raised as
 * IOException, and notifications. One test builds its own listener restricted to the current
 * account and first has another account try to connect.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Shared.Communication.JsonRpc;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Communication.Rpc;
using Shared.Service;
using Shared.Service.Interfaces;
using Windows.Shared.Pipe;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// A client worker on a PipeClientFactory connection calls a service that a ServiceListener
    /// serves on a PipeServerFactory pipe, as the configurator and the headless service do.
    /// </summary>
    public class JsonRpcPipeTests : IDisposable
    {
        /// <summary>
        /// The RPC methods are the public methods by name. CreateService returns this same
        /// instance, so every connection shares Notes and Noted.
        /// </summary>
        public class CalculatorService : IJsonRpcService, IJsonRpcServiceOnConnectionFactory
        {
            public readonly List<string> Notes = new List<string>();
            /// <summary>
            /// Set by note_add, so a test can wait for a notification, which gets no reply.
            /// </summary>
            public readonly ManualResetEventSlim Noted = new ManualResetEventSlim();

            public IJsonRpcService CreateService() => this;

            public long subtract(long minuend, long subtrahend) => minuend - subtrahend;

            /// <summary>
            /// Takes the whole params object, so a request whose only argument is an object
            /// delivers it as the contract.
            /// </summary>
            public string describe(JContainer contract) => contract.Value<string>("name");

            public void fail() => throw new InvalidOperationException("refused");

            public void note_add(string text)
            {
                Notes.Add(text);
                Noted.Set();
            }

            public void on_error(long code, string message) { }
        }

        /// <summary>
        /// A GUID in the name keeps each test's pipe apart from pipes left by other tests or runs.
        /// </summary>
        private readonly string _pipeName = "evsatix.test." + Guid.NewGuid().ToString("N");
        private readonly CalculatorService _service = new CalculatorService();
        private readonly ServiceListener _listener;
        private readonly JsonRpcWorker _client;

        public JsonRpcPipeTests()
        {
            _listener = new ServiceListener(new PipeServerFactory(_pipeName, PipeServerFactory.AdminAccessRule, _pipeName), _service);
            // The listener is started before the client is created, so the client has a pipe to
            // connect to.
            _listener.Start();
            _client = new JsonRpcWorker(new NullJsonRpcService(), new PipeClientFactory(_pipeName, 5).Create(), "test");
            _client.Start();
        }

        public void Dispose()
        {
            _client.Dispose();
            _listener.Dispose();
        }

        [Fact]
        public void CallsWithPositionalAndNamedParamsAndGetsTheResult()
        {
            Assert.Equal(7L, _client.Request<long>("subtract", 10, 3));
            // Named parameters match by name, not by order: minuend 3 minus subtrahend 10 gives
            // -7.
            Assert.Equal(-7L, _client.RequestWithObject<long>("subtract", new {subtrahend = 10, minuend = 3}));
            Assert.Equal("bob", _client.Request<string>("describe", new {name = "bob"}));
        }

        [Fact]
        public void ReturnsErrorsAsRpcExceptions()
        {
            // The synchronous request throws AggregateException, and the RpcException inside
            // carries the message of the service's exception.
            var failed = Assert.Throws<AggregateException>(() => _client.RequestWithObject<object>("fail"));
            Assert.Contains("refused", Assert.IsType<RpcException>(failed.InnerException).Message);

            var missing = Assert.Throws<AggregateException>(() => _client.RequestWithObject<object>("missing"));
            // An unknown method yields the JSON-RPC method-not-found code -32601.
            Assert.Equal(-32601, Assert.IsType<RpcException>(missing.InnerException).RpcError.Code);
        }

        [Fact]
        public void FailsACallOnALostConnectionWithItsIOException()
        {
            // Disposing the listener drops the connection, so the next request fails with the
            // IOException itself, not wrapped.
            _listener.Dispose();

            Assert.Throws<IOException>(() => _client.RequestWithObject<long>("subtract", new {minuend = 3, subtrahend = 1}));
        }

        [Fact]
        public async Task ServesTheAllowedUserAfterRejectingAnotherAccount()
        {
            var name = "evsatix.test." + Guid.NewGuid().ToString("N");
            var allowedUser = Environment.UserDomainName + "\\" + Environment.UserName;
            using (var listener = new ServiceListener(new PipeServerFactory(name, PipeServerFactory.UserAccessRule, name, allowedUser: allowedUser), _service))
            {
                listener.Start();
                // On Unix, .NET places a named pipe as a socket file named CoreFxPipe_ plus the
                // pipe name in the temp folder.
                var path = Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name);
                // Any account may open the pipe, as its user access rule lets it on Windows.
                Process.Start("chmod", "666 " + path)?.WaitForExit();
                // The account nobody writes a byte and reads until the server drops it.
                Process.Start("setpriv", "--reuid=nobody --regid=nogroup --clear-groups /usr/bin/python3 -c " +
                    $"\"import socket; s = socket.socket(socket.AF_UNIX); s.connect('{path}'); s.sendall(b'{{'); s.recv(1)\"")?.WaitForExit();

                using (var client = new JsonRpcWorker(new NullJsonRpcService(), new PipeClientFactory(name, 5).Create(), "test"))
                {
                    client.Start();
                    // The task form lets the test limit the wait to 10 s instead of blocking if
                    // the listener stopped serving after rejecting the other account.
                    var answer = client.RequestWithObjectTask<long>("subtract", new {minuend = 10, subtrahend = 3});
                    Assert.True(await Task.WhenAny(answer, Task.Delay(10000)) == answer, "The allowed user was not served");
                    Assert.Equal(7L, await answer);
                }
            }
        }

        [Fact]
        public void DeliversNotificationsWithDottedNames()
        {
            // The dotted name note.add reaches note_add. No reply comes back, so the test waits up
            // to 5 s on Noted.
            _client.Notification("note.add", new[] {"hello"});

            Assert.True(_service.Noted.Wait(5000));
            Assert.Equal(new[] {"hello"}, _service.Notes);
        }
    }
}
