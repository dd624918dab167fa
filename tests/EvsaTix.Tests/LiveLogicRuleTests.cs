/*
 * The test class is itself the ILiveApp: LiveLogic hands every UI state it builds to Save, and the
 * tests read the saved contracts back by index. Inputs are pushed through the shared ActionCenter
 * that LiveLogic is built on. Answers go back through FeedTask or CancelTask by task id. The
 * connection test instead runs a TcpServiceListener on a free loopback port and sends raw JSON-RPC
 * text frames over two WebSockets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Base.Communication;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Service;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// The rules of LiveLogic and LiveApp: each task keeps one id, ids count up across tasks, an
    /// answer reaches its task as the task's contract, and only the main connection may make the
    /// calls marked so (here over TcpServiceListener's WebSocket).
    /// </summary>
    public class LiveLogicRuleTests : ILiveApp
    {
        private readonly ActionCenter _actionCenter = new ActionCenter();
        /// <summary>
        /// Every UI state LiveLogic saved, in order. Index n is the state after the (n+1)th input
        /// request.
        /// </summary>
        private readonly List<LiveUiContract> _saved = new List<LiveUiContract>();
        private readonly LiveLogic _logic;

        public LiveLogicRuleTests()
        {
            _logic = new LiveLogic(_actionCenter, this);
        }

        public void Save(object data)
        {
            // The cast throws if LiveLogic ever saves anything other than a LiveUiContract.
            _saved.Add((LiveUiContract) data);
        }

        [Fact]
        public void GivesEachNewTaskTheNextIdAndKeepsItOnEveryResend()
        {
            var approval = new UserApprovalAction();
            _actionCenter.RequestNewInput(approval);
            _actionCenter.RequestNewInput(new DisplayMessageAction("Maintenance"));
            approval.ErrorMessage = new Shared.Client.Logic.Components.Ui.Types.ErrorMessage("again");
            // The same approval is requested again, now with an error set, after a message request
            // in between.
            _actionCenter.RequestNewInput(approval);

            // After the first request there is one task. After the third there are two, because
            // the approval is resent, not added again.
            var first = Tasks(0).Single();
            var last = Tasks(2);
            // The approval keeps its first id and the message takes the next one: if the first id
            // is 5, the ids are 5 and 6.
            Assert.Equal(new[] {first.Id, (int.Parse(first.Id) + 1).ToString()}, last.Select(task => task.Id));
            Assert.Equal(new[] {"user_approval", "display_message"}, last.Select(task => task.Type));
            Assert.True(last[0].HasError);
        }

        [Fact]
        public void FeedsAnAnswerToItsTaskAsThatTasksContractAndRefusesUnknownIds()
        {
            var action = new ReasonAction("reason", "Why?");
            string given = null;
            action.OnUserInput += () => given = action.Reason;
            _actionCenter.RequestNewInput(action);
            var id = Tasks(0).Single().Id;

            // The answer is a JSON object shaped like the task's contract. Feeding it fills Reason
            // and raises OnUserInput.
            _logic.FeedTask(id, JObject.Parse("{\"reason\": \"maintenance\"}"));
            Assert.Equal("maintenance", given);
            // Id 0 belongs to no task here, so both feeding and cancelling it throw.
            Assert.Throws<Exception>(() => _logic.FeedTask("0", new JObject()));
            Assert.Throws<Exception>(() => _logic.CancelTask("0"));
        }

        [Fact]
        public void AllowsTheMainOnlyCallsOnTheMainConnectionAlone()
        {
            var shutdowns = 0;
            _actionCenter.OnShutdown += () => shutdowns++;
            var port = FreePort();
            using (var listener = new TcpServiceListener(_actionCenter, port, false))
            using (var main = new ClientWebSocket())
            using (var other = new ClientWebSocket())
            {
                listener.Start();
                // The socket that connects first is the main connection. The other one connects
                // after it has been served.
                main.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
                Assert.Equal("idle", (string) Call(main, "getStatus")["result"]["status"]);
                other.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/"), CancellationToken.None).Wait();
                Assert.Equal("idle", (string) Call(other, "getStatus")["result"]["status"]);

                // From the other connection shutdown comes back as method not found, -32601, and
                // OnShutdown does not run.
                Assert.Equal(-32601, (int) Call(other, "shutdown")["error"]["code"]);
                Assert.Equal(0, shutdowns);
                Assert.Null(Call(main, "shutdown")["error"]);
                Assert.Equal(1, shutdowns);
            }
        }

        private List<LiveActionContract> Tasks(int save)
        {
            return _saved[save].Tasks.Cast<LiveActionContract>().ToList();
        }

        private static JObject Call(ClientWebSocket socket, string method)
        {
            var request = Encoding.UTF8.GetBytes($"{{\"jsonrpc\": \"2.0\", \"method\": \"{method}\", \"id\": 1}}");
            socket.SendAsync(new ArraySegment<byte>(request), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            var buffer = new byte[65536];
            var received = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
            // One 64 KiB receive must hold the whole answer. A longer or split frame fails the
            // assertion.
            Assert.True(received.Wait(10000) && received.Result.EndOfMessage, "no whole answer to " + method);
            return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, received.Result.Count));
        }

        private static int FreePort()
        {
            // Port 0 lets the OS choose a free loopback port. The probe is then stopped so the
            // listener can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
