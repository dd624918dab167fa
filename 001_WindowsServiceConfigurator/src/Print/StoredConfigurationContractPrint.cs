/*
 * Lists the response text of each stored configuration entry as a bullet under Current Config. An
 * empty Configs list still prints the heading with no bullets, and the exit code stays 0 because
 * the section name matches no error check.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;

namespace WindowsServiceConfigurator.Print
{
    static class StoredConfigurationContractPrint
    {
        public static ConsoleOutput GetOutput(StoredConfigurationContract contract)
        {
            Log.Debug($"Contract: {contract}");
            return new ConsoleOutput
            {
                Sections = new List<ConsoleOutputSection>
                {
                   new ConsoleOutputSection
                   {
                       PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                       Name = "Current Config",
                       Items = contract.Configs.Select((informationContract) => informationContract.Response).ToList()
                   }
                }
            };
        }
    }
}
