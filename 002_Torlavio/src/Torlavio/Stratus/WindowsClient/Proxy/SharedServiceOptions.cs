/*
 * Adds switches for turning off file logging, logging to stdout and naming the UI/service pipe,
 * shared by the client verb and ProxyOptions.
 */
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Torlavio.Stratus.WindowsClient.Proxy
{
    // ReSharper disable once ClassNeverInstantiated.Global
    public class SharedServiceOptions : SharedOptions
    {
        [Option('f', "nofilelogging", Required = false, Default = false,
            HelpText = "Client doesn't log to file")]
        public bool NoLogToFile { get; set; }

        [Option('c', "stdout", Required = false, Default = false,
            HelpText = "Client logs to stdout")]
        public bool LogToConsole { get; set; }

        /// <summary>
        /// Default null leaves the pipe name unset when -u is not given.
        /// </summary>
        [Option('u', "pipeargs", Required = false, Default = null,
            HelpText = "Define pipe name for UI and service communication")]
        public string UiPipeArgs { get; set; }

        /// <summary>
        /// Examples are generated for ClientOptions rather than this type, so the usage text shows
        /// the client verb.
        /// </summary>
        [Usage]
        public static System.Collections.Generic.IEnumerable<Example> Examples =>
            CreateExamples<ClientOptions>(null);
    }
}
