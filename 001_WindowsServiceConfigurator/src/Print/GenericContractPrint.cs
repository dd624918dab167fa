/*
 * Reduces a yes-or-no contract from the reset commands to one bulleted section holding a fixed
 * sentence. Only the Success flag is read, so any other reply content shows up only in JSON mode
 * and in the debug log.
 */
using System.Collections.Generic;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    class GenericContractPrint
    {
        public static ConsoleOutput GetOutput(GenericContract contract)
        {
            Log.Debug($"Contract: {contract}");
            return new ConsoleOutput
            {
                Sections = new List<ConsoleOutputSection>
                {
                    new ConsoleOutputSection()
                    {
                        // A failure is named "Error", so ProcessCommand returns 78 for it.
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = contract.Success ? "Success" : "Error",
                        Items = new List<string>
                        {
                            contract.Success ? "Operation completed successfully." : "Operation failed."
                        }
                    }
                }
            };
        }
    }
}
