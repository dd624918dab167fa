/*
 * Base options for every verb: adds the JSON switch on top of the shared Windows options, which
 * also supply the log level that Program reads.
 */
using CommandLine;
using CommandLine.Text;
using System.Collections.Generic;
using WindowsShared.CommandLine;

namespace WindowsServiceConfigurator.Options
{
    public class SharedOptions : WindowsOptions
    {
        [Option('j', "json", HelpText = "Information returned is in JSON format and no 'Press any key to continue' prompt.", Required = false, Default = false)]
        public bool Json { get; set; }

        protected static IEnumerable<Example> SharedExamples => WindowsExamples<SharedOptions>();
    }
}
