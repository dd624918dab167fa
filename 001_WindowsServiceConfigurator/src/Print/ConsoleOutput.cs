/*
 * Holds the ordered sections that ContractPrinter writes out and ProcessCommand scans for error
 * names.
 */
using System.Collections.Generic;

namespace WindowsServiceConfigurator.Print
{
    internal class ConsoleOutput
    {
        public List<ConsoleOutputSection> Sections { get; set; }
    }
}
