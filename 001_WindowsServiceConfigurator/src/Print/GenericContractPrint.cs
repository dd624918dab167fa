using System.Collections.Generic;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    /// <summary>
    /// Turns the service's success flag into one bulleted line.
    /// </summary>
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
                        // The section is named "Success" in both outcomes, so ProcessCommand
                        // returns 0 whatever contract.Success holds.
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = "Success",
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
