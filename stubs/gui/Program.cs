// Stands in for the EvsaTix desktop UI (the GUI of `client` mode). It connects to the client's UI
// pipe as the main connection, sends `ready`, answers every `simplesync.save`, prints the status
// and each task it receives, and answers tasks from its input: typed lines, or a script file of
// the same lines (then, unless it ends with quit, it stays connected until the client closes the
// pipe). --plap connects to the PLAP service's UI pipe, as the service starts its UI.
//
//     mono bin/Gui.exe [-u PIPEARGS | --pipe NAME | --plap] [--script FILE] [--timeout SECONDS]
//
// Input lines (# starts a comment):
//   answer <type> <json>   answer the next pending task of that type (one sent after the last
//                          answer, not busy) with the fields of its contract; "$totp" in the JSON is the
//                          TOTP code of the last "secret" a task showed, "$totp:BASE32" of that one
//   cancel <type>          cancel the pending task of that type
//   call <method> [json]   call the client (getStatus, logout, setLogLevel {"logLevel":"debug"},
//                          setAutoStart {"autostart":false}, setLocale {"locale":"en"}, wipeData,
//                          confirmVersionUpdate, shutdown, ...) and print the result
//   wait <status>          wait until the status is that (connected, idle, ...)
//   wait-task <type>       wait until a task of that type is pending
//   sleep <seconds>
//   quit                   close the connection (the client then ends)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Client.Service.AppConnection;
using Shared.Client.Service.AppConnection.Contracts;
using Shared.Communication.JsonRpc;
using Windows.Shared.Pipe;

namespace Gui
{
    internal static class Program
    {
        private static readonly object Lock = new object();
        private static readonly Dictionary<string, string> PrintedTasks = new Dictionary<string, string>();
        private static readonly ManualResetEventSlim Disconnected = new ManualResetEventSlim();
        private static LiveUiContract _model = new LiveUiContract();
        private static int _modelCount;
        private static int _answeredAt;
        private static string _printedStatus;
        private static string _secret;
        private static TimeSpan _timeout = TimeSpan.FromSeconds(60);

        private static int Main(string[] args)
        {
            var pipe = $"evsatix.ui.{Environment.UserName}";
            string script = null;
            for (var i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--plap": pipe = "evsatix.plap.ui"; break;
                    case "-u": pipe = "evsatix.ui." + args[++i]; break;
                    case "--pipe": pipe = args[++i]; break;
                    case "--script": script = args[++i]; break;
                    case "--timeout": _timeout = TimeSpan.FromSeconds(double.Parse(args[++i])); break;
                }
            }

            var rpc = new ClientLiveRpc {OnRootContractUpdated = Show};
            // ClientLiveConnector.Connect builds this worker inside a SimpleSyncConnection, which
            // keeps it to itself; ClientLiveSender needs it, so it is built here the same way.
            var worker = new JsonRpcWorker(rpc, new PipeClientFactory(pipe, 10).Create(), "gui", true);
            worker.OnDisconnected += () =>
            {
                Console.WriteLine("disconnected");
                Disconnected.Set();
            };
            worker.Start();
            var sender = new ClientLiveSender(worker);
            Console.WriteLine($"connected to {pipe}");
            sender.Ready();

            var input = script == null ? Console.In : new StringReader(File.ReadAllText(script));
            string line;
            var quit = false;
            while (!Disconnected.IsSet && (line = input.ReadLine()) != null)
            {
                try
                {
                    if (!Run(line.Trim(), worker, sender))
                    {
                        quit = true;
                        break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine($"error: {e.GetBaseException().Message}");
                    if (script != null)
                    {
                        return 1;
                    }
                }
            }

            if (script != null && !quit)
            {
                Disconnected.Wait();
            }

            worker.Dispose();
            return 0;
        }

        /// <summary>
        /// False once the connection is to be closed.
        /// </summary>
        private static bool Run(string line, JsonRpcWorker worker, ClientLiveSender sender)
        {
            var words = line.Split(new[] {' '}, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#"))
            {
                return true;
            }

            var rest = words.Length > 1 ? line.Substring(line.IndexOf(' ') + 1).Trim() : "";
            switch (words[0])
            {
                case "answer":
                    var task = WaitForTask(words[1], true);
                    var result = (words.Length > 2 ? words[2] : "{}").Replace("$totp:", "$").Replace("$totp", "$" + _secret);
                    result = System.Text.RegularExpressions.Regex.Replace(result, @"\$([A-Z2-7]+)", m => Totp(m.Groups[1].Value));
                    lock (Lock)
                    {
                        _answeredAt = _modelCount;
                    }

                    sender.SetTaskResult((string) task["id"], JObject.Parse(result));
                    Console.WriteLine($"answered task {task["id"]} {words[1]}");
                    return true;
                case "cancel":
                    worker.RequestWithObject<object>("cancelTask", new {id = (string) WaitForTask(words[1], false)["id"]});
                    return true;
                case "call":
                    var parameters = words.Length > 2 ? JObject.Parse(words[2]) : null;
                    var answer = worker.RequestWithObject<JToken>(words[1], parameters);
                    Console.WriteLine($"{words[1]}: {answer?.ToString(Formatting.None) ?? "null"}");
                    return true;
                case "wait":
                    WaitFor(() => _model.Status == rest, $"status {rest}");
                    return true;
                case "wait-task":
                    WaitForTask(rest, false);
                    return true;
                case "sleep":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(rest)));
                    return true;
                case "quit":
                    return false;
                default:
                    throw new ArgumentException($"unknown command '{words[0]}'");
            }
        }

        /// <summary>
        /// Prints what changed; runs on the connection's thread, so it must not call the client.
        /// </summary>
        private static void Show(LiveUiContract model)
        {
            lock (Lock)
            {
                _model = model;
                _modelCount++;
                var status = $"status: {model.Status} \"{model.StatusMessage}\" user={model.User?.Name} controller={model.ControllerUrl} " +
                             $"provider={model.IdentityProviderName} autoStart={model.Settings?.AutoStart} pendingUpdate={model.HasPendingVersionUpdate} " +
                             $"entitlements=[{string.Join(", ", model.Entitlements.Select(e => $"{e.SiteName}: {string.Join(", ", e.Entitlements.Select(x => x.DisplayName))}"))}]";
                if (status != _printedStatus)
                {
                    Console.WriteLine(_printedStatus = status);
                }

                foreach (var task in model.Tasks.OfType<JObject>())
                {
                    var id = (string) task["id"];
                    var text = task.ToString(Formatting.None);
                    _secret = (string) task["secret"] ?? _secret;
                    if (!PrintedTasks.TryGetValue(id, out var printed) || printed != text)
                    {
                        Console.WriteLine($"task {id} {task["type"]}: {PrintedTasks[id] = text}");
                    }
                }

                Monitor.PulseAll(Lock);
            }
        }

        private static JObject WaitForTask(string type, bool newerThanLastAnswer)
        {
            JObject task = null;
            WaitFor(() => (!newerThanLastAnswer || _modelCount > _answeredAt) &&
                          (task = _model.Tasks.OfType<JObject>().FirstOrDefault(t => (string) t["type"] == type &&
                              (bool?) t["authenticating"] != true && (bool?) t["processing"] != true)) != null, $"a {type} task");
            return task;
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            var deadline = DateTime.UtcNow + _timeout;
            lock (Lock)
            {
                while (!condition())
                {
                    if (Disconnected.IsSet || DateTime.UtcNow > deadline)
                    {
                        throw new TimeoutException($"no {what}");
                    }

                    Monitor.Wait(Lock, 200);
                }
            }
        }

        /// <summary>
        /// RFC 6238: HMAC-SHA-1 of the 30 s step, 6 digits.
        /// </summary>
        private static string Totp(string base32)
        {
            var bits = string.Concat(base32.TrimEnd('=').Select(c => Convert.ToString("ABCDEFGHIJKLMNOPQRSTUVWXYZ234567".IndexOf(c), 2).PadLeft(5, '0')));
            var key = Enumerable.Range(0, bits.Length / 8).Select(i => Convert.ToByte(bits.Substring(i * 8, 8), 2)).ToArray();
            var step = BitConverter.GetBytes(DateTimeOffset.UtcNow.ToUnixTimeSeconds() / 30);
            Array.Reverse(step);
            using (var hmac = new HMACSHA1(key))
            {
                var hash = hmac.ComputeHash(step);
                var offset = hash[hash.Length - 1] & 0x0F;
                var code = ((hash[offset] & 0x7F) << 24 | hash[offset + 1] << 16 | hash[offset + 2] << 8 | hash[offset + 3]) % 1000000;
                return code.ToString("D6");
            }
        }
    }
}
