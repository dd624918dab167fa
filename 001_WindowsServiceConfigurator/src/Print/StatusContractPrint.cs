/*
 * Builds the output for get --status: a Raw Status section holding the status text, followed by a
 * bulleted Errors section only when the service reported at least one error.
 */
using System.Collections.Generic;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    static class StatusContractPrint
    {
        public static ConsoleOutput GetOutput(StatusContract contract)
        {
            Log.Debug($"Contract: {contract}");
            var sections = new List<ConsoleOutputSection>
            {
                ConnectionStatusSection(contract.Status)
            };

            // Skipping a null or empty list keeps Errors out of the output. This matches
            // ProcessCommand, which counts Errors as a failure only when it has items, so status
            // connected with errors [x] prints two sections and exits 78.
            if (contract.Errors != null && contract.Errors.Count > 0)
            {
                sections.Add(ErrorMessageSection(contract.Errors));
            }

            return new ConsoleOutput
            {
                Sections = sections
            };
        }

        private static ConsoleOutputSection ConnectionStatusSection(string status)
        {
            return new ConsoleOutputSection
            {
                Name = "Status",
                Items = new List<string>
                {
                    status
                }
            };
        }

        private static ConsoleOutputSection ErrorMessageSection(List<string> errors)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Errors",
                Items = errors
            };
        }
    }
}
