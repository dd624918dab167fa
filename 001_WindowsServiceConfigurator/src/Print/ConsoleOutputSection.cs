/*
 * One named block of output lines; a section starts in Raw mode unless its builder picks Bullets,
 * which prefixes each line with a dash.
 */
using System.Collections.Generic;

namespace WindowsServiceConfigurator.Print
{
    internal class ConsoleOutputSection
    {
        internal enum SectionPrintMode
        {
            Bullets, Raw
        }

        public string Name { get; set; }
        public SectionPrintMode PrintMode { get; set; } = SectionPrintMode.Raw;
        public List<string> Items { get; set; }
    }
}
