/*
 * Entry point of a command-line configurator: it parses one of the get, set or reset verbs, sets
 * up file logging, sends the matching request through ServiceContext, and prints the reply either
 * as headed text or as indented JSON. The exit code is 0 on success and 78 when the printed output
 * has an Error section or a non-empty Errors section. It is -1 for parse errors, an empty set
 * command, a get or reset with no switch, or any exception.
 */
using Shared.Debug;
using Windows.Shared.Pipe;
using Windows.Shared.Resources;
using WindowsServiceConfigurator.Options;
using Shared.Utility;
using System;
using System.Collections.Generic;
using WindowsShared.CommandLine;
using CommandLine;
using Newtonsoft.Json;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using WindowsServiceConfigurator.Print;

namespace WindowsServiceConfigurator
{
    internal static class Program
    {
        /// <summary>
        /// Built once when the class is first used, so every command in the run shares one factory;
        /// the Plap user setting, false by default, picks which name that factory targets.
        /// </summary>
        private static readonly ServiceContext ServiceContext = CreateServiceContext();

        private static ServiceContext CreateServiceContext()
        {
            return new ServiceContext(new PipeClientFactory(Properties.Application.Default.Plap ? "evsatix.plap.service" : "evsatix.headless.service", 5));
        }

        private static void ParseLogs(SharedOptions options)
        {
            Log.Logger = new FileLog(ProgramPaths.GetLogsPath("EvsaTix"), "configurator");
            Log.Level = options.GetParsedLogLevel();
            Log.Info("Application Version: " + Shared.Utility.Version.ApplicationVersion.Current().Version);
        }

        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                var options = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args, Console.Out);
                // WithParsed on the base type runs for all three verbs, and it runs before
                // MapResult, so logging is set up before any request is sent.
                options.InnerParsed.WithParsed<SharedOptions>(ParseLogs);
                return options.MapResult<GetOptions, SetOptions, ResetOptions,int>(
                    (GetOptions opts) => RunGetOptions(opts),
                    (SetOptions opts) => RunSetOptions(opts),
                    (ResetOptions opts) => RunResetOptions(opts),
                    (IEnumerable<Error> _) => -1);
            }
            catch (UnauthorizedAccessException e)
            {
                // Exceptions unwrapped by ServiceContext arrive here; access errors get their own
                // message, and every caught case falls through to -1.
                Log.Error("Could not complete request: '" + e.Message + "'");
                Console.Error.WriteLine("Access Denied: The requested action requires elevated privileges.");
            }
            catch (Exception e)
            {
                Log.Error("Could not complete request: '" + e.Message + "'");
                Console.Error.WriteLine("Error occurred while processing the request: " + e.Message);
            }

            return -1;
        }

        private static int RunSetOptions(SetOptions options)
        {
            var contract = new ConfigurationContract
            {
                ControllerUrl = options.ControllerUrl,
                Password = options.Password,
                Username = options.Username,
                IdentityProvider = options.IdentityProvider,
                TrustedCertificatePath = options.TrustedCertificatePath,
                AuthenticationCertificatePath = options.AuthenticationCertificatePath,
                AuthenticationCertificatePassword = options.AuthenticationCertificatePassword
            };

            // If IsEmpty reports nothing to send, the command returns -1 without printing anything
            // or opening a connection.
            if (contract.IsEmpty())
            {
                return -1;
            }
            var response = ServiceContext.SendConfiguration(contract);
            var output = ConfigurationContractPrint.GetOutput(response);
            return ProcessCommand(response, output, options);
        }

        private static int RunGetOptions(GetOptions options)
        {
            object response = null;
            ConsoleOutput output = null;
            // Status wins when both switches are set. With neither set, both locals stay null and
            // ProcessCommand throws Invalid command, which Main writes to standard error before
            // returning -1.
            if (options.Status)
            {
                response = ServiceContext.FetchStatus();
                output = StatusContractPrint.GetOutput((StatusContract) response);
            }
            else if (options.Configuration)
            {
                response = ServiceContext.GetConfig();
                output = StoredConfigurationContractPrint.GetOutput((StoredConfigurationContract) response);
            }
            return ProcessCommand(response, output, options);
        }

        private static int RunResetOptions(ResetOptions options)
        {
            object response = null;
            ConsoleOutput output = null;
            // Same selection as the get verb: the configuration switch takes precedence over the
            // service switch.
            if (options.Configuration)
            {
                response = ServiceContext.RemoveConfig();
                output = GenericContractPrint.GetOutput((GenericContract)response);
            }
            else if (options.Service)
            {
                response = ServiceContext.RequestReload();
                output = GenericContractPrint.GetOutput((GenericContract)response);
            }
            return ProcessCommand(response, output, options);
        }

        private static int ProcessCommand(object response, ConsoleOutput console, SharedOptions options)
        {
            if (response == null || console == null)
            {
                throw new Exception("Invalid command");
            }

            Log.Info("Printing result..");

            // JSON mode prints the raw response contract rather than the console sections, yet the
            // exit code below is still computed from those sections.
            if (options.Json)
            {
                Console.WriteLine(JsonConvert.SerializeObject(response, Formatting.Indented));
            }
            else
            {
                ContractPrinter.Print(console);
            }

            // Example: a failed reset yields a section named Error, so this returns 78; a status
            // reply with no errors yields 0.
            return console.Sections.Exists((output) => output.Name == "Error" || (output.Name == "Errors" && output.Items.Count > 0)) ? 78 : 0;
        }
    }
}
