/*
 * Tests the configurator's command line in two ways. Parse runs arguments through the same
 * three-verb parser the program uses and hands back the options object of the requested type. Run
 * invokes the program's own entry point in this process and returns its exit code along with
 * whatever it wrote to standard error. The reset test starts a ServiceListener on a named pipe
 * backed by ResetService, so the program's reset verb reaches an answer the test controls.
 * Console.Error is shared by the whole process, so Run puts it back in a finally block even when
 * the entry point throws.
 */
using System;
using System.IO;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Service;
using Shared.Service.Configurator.Contracts;
using Shared.Service.Interfaces;
using Windows.Shared.Pipe;
using WindowsServiceConfigurator.Options;
using WindowsShared.CommandLine;
using Xunit;

namespace EvsaTix.Tests
{
    public class ConfiguratorTests
    {
        /// <summary>
        /// The headless service's side of a reset, answering with the success it is given.
        /// </summary>
        public class ResetService : IJsonRpcService, IJsonRpcServiceOnConnectionFactory
        {
            /// <summary>
            /// Defaults to false, so both resets fail until the test sets it.
            /// </summary>
            public bool Succeeds;

            public IJsonRpcService CreateService() => this;

            public GenericContract remove_config() => new GenericContract {Success = Succeeds};

            public GenericContract request_reload() => new GenericContract {Success = Succeeds};

            public void on_error(long code, string message) { }
        }

        private static T Parse<T>(params string[] args) where T : class
        {
            // Help and error text goes to TextWriter.Null, so a bad argument prints nothing during
            // the test.
            var parsed = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args, TextWriter.Null);
            // The "as T" cast yields null when a different verb was parsed, and the last lambda
            // maps a failed parse to null; the unknown "-x" flag check relies on this.
            return parsed.MapResult((GetOptions o) => o as T, (SetOptions o) => o as T, (ResetOptions o) => o as T, _ => null);
        }

        private static int Run(out string error, params string[] args)
        {
            var errorWriter = new StringWriter();
            var previous = Console.Error;
            Console.SetError(errorWriter);
            try
            {
                // Main receives the string array as its single argument, and the int cast needs
                // Main to return int.
                return (int) typeof(GetOptions).Assembly.EntryPoint.Invoke(null, new object[] {args});
            }
            finally
            {
                Console.SetError(previous);
                error = errorWriter.ToString();
            }
        }

        [Fact]
        public void VerbsAndFlagsParseToTheOptionsTheProgramReads()
        {
            var get = Parse<GetOptions>("get", "-s", "-j", "-l", "debug");
            Assert.True(get.Status && get.Json && !get.Configuration);
            Assert.Equal(Shared.Debug.LogLevel.Debug, get.GetParsedLogLevel());

            var set = Parse<SetOptions>("set", "-o", "https://127.0.0.1:8443", "-r", "local", "-e", "ca.pem", "-u", "user1", "-p", "secret", "-a", "client.p12", "-b", "pass");
            Assert.Equal(new[] {"https://127.0.0.1:8443", "local", "ca.pem", "user1", "secret", "client.p12", "pass"},
                new[] {set.ControllerUrl, set.IdentityProvider, set.TrustedCertificatePath, set.Username, set.Password, set.AuthenticationCertificatePath, set.AuthenticationCertificatePassword});
            Assert.Equal(Shared.Debug.LogLevel.Info, set.GetParsedLogLevel());

            var reset = Parse<ResetOptions>("reset", "--config", "--service");
            Assert.True(reset.Configuration && reset.Service);

            Assert.Null(Parse<GetOptions>("get", "-x"));
        }

        [Fact]
        public void RefusesAVerbWithNothingToDo()
        {
            // "get" with no flags exits with -1 and writes "Invalid command", while a bare "set"
            // also exits with -1 but writes nothing to standard error.
            Assert.Equal(-1, Run(out var error, "get"));
            Assert.Contains("Invalid command", error);

            Assert.Equal(-1, Run(out error, "set"));
            Assert.Equal("", error);
        }

        [Fact]
        public void ReportsTheConnectionErrorWhenNoServiceListens()
        {
            // With no listener on the pipe, the request fails and the exit code is -1, with the
            // processing-error prefix on standard error.
            Assert.Equal(-1, Run(out var error, "get", "-s"));
            Assert.StartsWith("Error occurred while processing the request:", error);
        }

        [Fact]
        public void ExitsWithAnErrorWhenTheServiceReportsAFailedReset()
        {
            var service = new ResetService();
            // The pipe name must be the one the program connects to, or Run would take the
            // connection-error path instead.
            using (var listener = new ServiceListener(new PipeServerFactory("evsatix.headless.service", PipeServerFactory.AdminAccessRule, "test"), service))
            {
                listener.Start();
                // A service answer with Success false gives exit code 78 for both -c and -s; once
                // Succeeds is true the code is 0.
                Assert.Equal(78, Run(out _, "reset", "-c"));
                Assert.Equal(78, Run(out _, "reset", "-s"));

                service.Succeeds = true;
                Assert.Equal(0, Run(out _, "reset", "-c"));
            }
        }
    }
}
