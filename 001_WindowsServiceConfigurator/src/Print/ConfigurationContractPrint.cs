/*
 * Turns the service's reply to a set request into printable sections by splitting its per-option
 * results into successes and failures.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    internal static class ConfigurationContractPrint
    {

        public static ConsoleOutput GetOutput(ConfigurationResponseContract contract)
        {
            Log.Debug($"Contract: {contract}");
            List<ConsoleOutputSection> sections = new List<ConsoleOutputSection>();
            // Results keep their original order within each group; for example, results ok A,
            // failed B, ok C give Success [A, C] and Failure [B].
            List<string> successes =
                contract.Results.FindAll((resultContract) => resultContract.Success)
                    .Select((resultContract) => resultContract.Response)
                    .ToList();
            if (successes.Count > 0)
            {
                sections.Add(SuccessSection(successes));
            }
            List<string> failures =
                contract.Results.FindAll(resultContract => !resultContract.Success)
                    .Select((resultContract) => resultContract.Response)
                    .ToList();
            if (failures.Count > 0)
            {
                sections.Add(FailureSection(failures));
            }
            // This synthetic failure appears only when the reply has no results at all, so the
            // printer always gets at least one section, which the Last call in
            // ContractPrinter.Print needs.
            if (successes.Count + failures.Count == 0)
            {
                Log.Info("No valid configuration option provided.");
                sections.Add(FailureSection(new List<string> { "No valid configuration option provided." }));
            }
            return new ConsoleOutput
            {
                Sections = sections
            };
        }

        private static ConsoleOutputSection SuccessSection(List<string> successes)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Success",
                Items = successes
            };
        }

        /// <summary>
        /// Named Failure rather than Error, so the exit-code check in ProcessCommand does not match
        /// it, and failed results alone still yield 0.
        /// </summary>
        private static ConsoleOutputSection FailureSection(List<string> failures)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Failure",
                Items = failures
            };
        }
    }
}
