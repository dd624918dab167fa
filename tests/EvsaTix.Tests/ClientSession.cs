using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.JsonRpc;
using Windows.Shared.Pipe;
using Xunit;

namespace EvsaTix.Tests
{
    /// <summary>
    /// `mono bin/EvsaTix.exe client` run as a user (a new one unless given), with a GUI on its UI
    /// pipe as the main connection: ClientLiveRpc and ClientLiveSender over the worker
    /// ClientLiveConnector would build.
    /// </summary>
    internal sealed class ClientSession : IDisposable
    {
        private static readonly TimeSpan Patience = TimeSpan.FromSeconds(30);
        private readonly ClientLiveRpc _gui = new ClientLiveRpc();
        private readonly StringBuilder _output = new StringBuilder();
        private readonly Process _client;
        private readonly JsonRpcWorker _worker;
        private int _models;
        private int _answeredAt;

        public ClientSession(ClientStandIns standIns, string user = null)
        {
            User = user ?? standIns.NewUser();
            var pipeArgs = "t" + Guid.NewGuid().ToString("N").Substring(0, 12);
            _client = standIns.StartClient(User, pipeArgs, line =>
            {
                lock (_output)
                {
                    _output.AppendLine(line);
                }
            });
            _gui.OnRootContractUpdated = model =>
            {
                lock (_gui)
                {
                    _models++;
                    Monitor.PulseAll(_gui);
                }
            };
            _worker = new JsonRpcWorker(_gui, new PipeClientFactory(standIns.PipePath("evsatix.ui." + pipeArgs), 30).Create(), "gui", true);
            _worker.Start();
            Sender = new ClientLiveSender(_worker);
            Sender.Ready();
        }

        public string User { get; }

        public ClientLiveSender Sender { get; }

        public LiveUiContract Model => _gui.RootContract;

        /// <summary>
        /// What the client logged so far (it runs with -c).
        /// </summary>
        public string Output
        {
            get
            {
                lock (_output)
                {
                    return _output.ToString();
                }
            }
        }

        /// <summary>
        /// Closes the GUI's connection, and kills the client if it has not ended by then.
        /// </summary>
        public void Dispose()
        {
            _worker.Dispose();
            if (!_client.WaitForExit((int) Patience.TotalMilliseconds))
            {
                _client.Kill();
            }
        }

        /// <summary>
        /// Closes the GUI's (main) connection and returns the client's exit code.
        /// </summary>
        public int CloseGui()
        {
            _worker.Dispose();
            return WaitForExit();
        }

        public int WaitForExit()
        {
            Assert.True(_client.WaitForExit((int) Patience.TotalMilliseconds), "the client did not end");
            return _client.ExitCode;
        }

        public T Call<T>(string method, object parameters = null)
        {
            return _worker.RequestWithObject<T>(method, parameters);
        }

        /// <summary>
        /// A pending task of the type that is not busy, sent after the last answer.
        /// </summary>
        public JObject WaitForTask(string type)
        {
            JObject task = null;
            WaitFor(model => _models > _answeredAt && (task = model.Tasks.OfType<JObject>().FirstOrDefault(t =>
                (string) t["type"] == type && (bool?) t["authenticating"] != true && (bool?) t["processing"] != true)) != null, "a task " + type);
            return task;
        }

        public JObject Answer(string type, object result)
        {
            var task = WaitForTask(type);
            lock (_gui)
            {
                _answeredAt = _models;
            }

            Sender.SetTaskResult((string) task["id"], JObject.FromObject(result));
            return task;
        }

        public void WaitFor(Func<LiveUiContract, bool> condition, string what)
        {
            var deadline = DateTime.UtcNow + Patience;
            lock (_gui)
            {
                while (!condition(Model))
                {
                    if (DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException($"Waited {Patience.TotalSeconds} s for {what}; tasks: {string.Join(", ", Model.Tasks)}");
                    }

                    Monitor.Wait(_gui, 200);
                }
            }
        }

        /// <summary>
        /// The first steps of every sign-in: approval, controller URL, trust in its CA, provider.
        /// </summary>
        public void ChooseProvider(string controllerUrl, string provider)
        {
            Answer("user_approval", new { });
            Answer("controllerUrl", new {inputtedControllerUrl = controllerUrl});
            Answer("trustCertificate", new {trustCertificate = true});
            Answer("identityProvider", new {selectedProvider = provider});
        }

        public void SignIn(string controllerUrl)
        {
            ChooseProvider(controllerUrl, "Local users");
            Answer("credentials", new {username = "user1", password = "secret"});
            WaitFor(model => model.Status == "connected", "status connected");
        }
    }
}
