/*
 * Wraps an exception message in a single Raw section named Error, so it prints without a dash and
 * makes the check in ProcessCommand return 78 if it is passed through there.
 */
using System;
using System.Collections.Generic;

namespace WindowsServiceConfigurator.Print
{
    internal static class ErrorPrint
    {
        public static ConsoleOutput GetExceptionOutput(Exception e)
        {
            // Only the message is kept; the stack trace and inner exceptions are dropped.
            return GenericError(e.Message);
        }

        private static ConsoleOutput GenericError(string error)
        {
            return new ConsoleOutput
            {
                Sections = new List<ConsoleOutputSection>
                {
                    new ConsoleOutputSection()
                    {
                        Name = "Error",
                        Items = new List<string>
                        {
                            error
                        }
                    }
                }
            };
        }
    }
}
