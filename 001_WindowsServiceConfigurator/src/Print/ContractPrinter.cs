/*
 * Writes a ConsoleOutput to standard output as headed blocks. It prints a blank line first, then
 * each section as an uppercased bracketed heading followed by its items, with a blank line between
 * sections but none after the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WindowsServiceConfigurator.Print
{
    internal static class ContractPrinter
    {
        public static void Print(ConsoleOutput consoleOutput)
        {
            PrintHeadingMargin();
            // Last throws on an empty section list, so callers must supply at least one section;
            // the final section is found by identity, not content, so no trailing blank line is
            // printed.
            ConsoleOutputSection lastSection = consoleOutput.Sections.Last();
            foreach (var section in consoleOutput.Sections)
            {
                PrintHeading(section.Name);
                PrintSections(section.Items, section.PrintMode);

                if (!ReferenceEquals(section, lastSection))
                {
                    PrintHeadingMargin();
                }
            }
        }

        private static void PrintHeading(string name)
        {
            // For example, Current Config prints as [  CURRENT CONFIG  ]; a null name would throw
            // here.
            PrintLine("[  " + name.ToUpper() + "  ]");
        }

        private static void PrintSections(IEnumerable<string> sectionItems, ConsoleOutputSection.SectionPrintMode printMode)
        {
            foreach (var sectionItem in sectionItems)
            {
                PrintBullet(sectionItem, printMode);
            }
        }

        private static void PrintBullet(string line, ConsoleOutputSection.SectionPrintMode printMode)
        {
            switch (printMode)
            {
                case ConsoleOutputSection.SectionPrintMode.Bullets:
                    PrintLine("- " + line);
                    break;
                case ConsoleOutputSection.SectionPrintMode.Raw:
                default:
                    PrintLine(line ?? "");
                    break;
            }
        }

        private static void PrintHeadingMargin()
        {
            PrintLine("");
        }

        private static void PrintLine(string output)
        {
            Console.WriteLine(output);
        }
    }
}
