/*
 * Declares the reset verb with two switches: one clears the stored configuration and the other
 * asks the service to reload. Program acts on only one of them, and the configuration switch wins
 * when both are given.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    [Verb("reset", HelpText = "Remove options for service.")]
    public class ResetOptions : SharedOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples => WindowsOptions.CreateExamples<ResetOptions>(new List<Example>
        {
            new Example("Reset the configuration used for service", new ResetOptions { Configuration = true }),
            new Example("Reload the service", new ResetOptions { Service = true }),
        });

        [Option('c', "config", HelpText = "Reset current configuration for service", Required = false, Default = null)]
        public bool Configuration { get; set; }

        /// <summary>
        /// With neither switch set, Program gets no response and reports an invalid command.
        /// </summary>
        [Option('s', "service", HelpText = "Reset service to make it reload configuration, reconnect etc.", Required = false, Default = null)]
        public bool Service { get; set; }
    }
}
