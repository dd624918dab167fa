/*
 * Declares the get verb, whose two switches pick what the configurator asks the running service
 * for. Program acts on only one of them, and status takes precedence when both are set.
 */
using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    [Verb("get", HelpText = "Retrieve information about the running service.")]
    public class GetOptions : SharedOptions
    {
        /// <summary>
        /// The library reads this [Usage] property when it renders help, and it turns each example
        /// object back into a command line from the properties that object sets.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples => WindowsOptions.CreateExamples<GetOptions>(new List<Example>
        {
            new Example("Get the current status ('connected', 'idle' etc.) for service", new GetOptions { Status = true }),
            new Example("Get the current configuration used for service", new GetOptions { Configuration = true }),
        });

        [Option('s', "status", HelpText = "Display status information such as 'connected', errors etc.", Required = false, Default = null)]
        public bool Status { get; set; }

        [Option('c', "config", HelpText = "Display the current configuration used for the service.", Required = false, Default = null)]
        public bool Configuration { get; set; }
    }
}
