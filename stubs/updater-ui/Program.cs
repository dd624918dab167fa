// Stands in for the Updater UI, the window the updater service shows while it installs a client
// update. It serves the pipe evsatix.updater.ui (JSON-RPC 2.0, one JSON object per line) for one
// connection: the notifications show, hide and exit, and the request error_with_input ("the
// installer failed: retry?"), answered with the next choice of --choices or of the environment
// variable EVSATIX_UPDATER_UI_CHOICES (comma-separated retry/cancel; the last one repeats; default
// cancel). Each call is printed and, when EVSATIX_UPDATER_UI_LOG names a file, appended to it. It
// ends on exit or when the updater hangs up.
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace UpdaterUi
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var choiceIndex = Array.IndexOf(args, "--choices");
            var choices = (choiceIndex >= 0 && choiceIndex + 1 < args.Length ? args[choiceIndex + 1]
                    : Environment.GetEnvironmentVariable("EVSATIX_UPDATER_UI_CHOICES") ?? "cancel")
                .Split(',').Select(choice => choice.Trim() == "retry" || choice.Trim() == "true").ToArray();
            var asked = 0;

            using (var pipe = new NamedPipeServerStream("evsatix.updater.ui", PipeDirection.InOut, 1))
            {
                pipe.WaitForConnection();
                var reader = new StreamReader(pipe);
                var writer = new StreamWriter(pipe) {AutoFlush = true, NewLine = "\n"};
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var call = JObject.Parse(line);
                    var method = call.Value<string>("method");
                    if (method == "error_with_input")
                    {
                        var choice = choices[Math.Min(asked++, choices.Length - 1)];
                        Note($"{method} {(choice ? "retry" : "cancel")}");
                        writer.WriteLine(new JObject {["jsonrpc"] = "2.0", ["id"] = call["id"], ["result"] = choice}.ToString(Newtonsoft.Json.Formatting.None));
                        continue;
                    }

                    Note(method);
                    if (method == "exit")
                    {
                        return 0;
                    }
                }
            }

            Note("hung up");
            return 0;
        }

        private static void Note(string text)
        {
            Console.WriteLine($"Updater UI: {text}");
            var log = Environment.GetEnvironmentVariable("EVSATIX_UPDATER_UI_LOG");
            if (!string.IsNullOrEmpty(log))
            {
                File.AppendAllText(log, text + "\n");
            }
        }
    }
}
