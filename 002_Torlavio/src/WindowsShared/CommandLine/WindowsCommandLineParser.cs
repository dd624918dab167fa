/*
 * Parses command-line arguments against one to five option or verb types with the CommandLine
 * library. It bundles the outcome into a WindowsParser: a coarse result kind, the library's parse
 * result, a prepared help text and the output writer. The help text is built even on success and
 * then rewritten by string edits: custom headings, indented examples and dash-prefixed switch
 * names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace WindowsShared.CommandLine
{
    public static class WindowsCommandLineParser
    {
        const int MaxDisplayWidth = 200;
        const string ExamplePostSuffix = "";

        /// <summary>
        /// HelpWriter is null, so the library never prints help or errors by itself; one parser
        /// instance is shared by all calls.
        /// </summary>
        static readonly Parser Parser = new Parser(settings => settings.HelpWriter = null);

        public static WindowsParser<object> Parse<T1>(IEnumerable<string> args, TextWriter output)
             => ParseArguments(args, output, typeof(T1));
                
        public static WindowsParser<object> Parse<T1, T2>(IEnumerable<string> args, TextWriter output)
             => ParseArguments(args, output, typeof(T1), typeof(T2));
               
        public static WindowsParser<object> Parse<T1, T2, T3>(IEnumerable<string> args, TextWriter output)
             => ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3));
                
        public static WindowsParser<object> Parse<T1, T2, T3, T4>(IEnumerable<string> args, TextWriter output)
             => ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4));
                
        public static WindowsParser<object> Parse<T1, T2, T3, T4, T5>(IEnumerable<string> args, TextWriter output)
             => ParseArguments(args, output, typeof(T1), typeof(T2), typeof(T3), typeof(T4), typeof(T5));
                

        /// <summary>
        /// All public overloads come here; the types array lists the candidate option or verb
        /// classes.
        /// </summary>
        private static WindowsParser<object> ParseArguments(IEnumerable<string> args, TextWriter output, params Type[] types)
            => ParseGeneric(Parser.ParseArguments(args, types), output);

        private static WindowsParser<T> ParseGeneric<T>(ParserResult<T> parsed, TextWriter output)
        {
            // Stays Success unless the parse failed; in that case only the first error decides the
            // kind.
            var result = WindowsParsedResult.Success;

            parsed.WithNotParsed(errors =>
            {
                // For example, giving no verb yields NoVerb, --version yields VersionRequested,
                // and an unknown option yields Error.
                if (errors.First()?.Tag == ErrorType.NoVerbSelectedError)
                    result = WindowsParsedResult.NoVerb;
                else if (errors.First()?.Tag == ErrorType.VersionRequestedError)
                    result = WindowsParsedResult.VersionRequested;
                else
                    result = WindowsParsedResult.Error;
            });

            // Help is built whatever the result, so callers can print it on Error or NoVerb.
            return new WindowsParser<T>(result, parsed, CreateHelp(parsed, result), output);
        }

        static string CreateHelp<T>(ParserResult<T> parsed, WindowsParsedResult res)
        {
            var defaultBuilder = SentenceBuilder.Create();
            var newBuilder = new WindowsSentenceBuilder();

            var helpString = HelpText
                .AutoBuild(parsed, current => HelpText.DefaultParsingErrorsHandler(parsed, new HelpText(newBuilder)
                {
                    Copyright = current.Copyright,
                    Heading = current.Heading,
                    AdditionalNewLineAfterOption = current.AdditionalNewLineAfterOption,
                    AddDashesToOption = current.AddDashesToOption,
                    MaximumDisplayWidth = MaxDisplayWidth,
                    AddEnumValuesToHelpText = current.AddEnumValuesToHelpText
                }), example => new Example(example.HelpText ?? "", example.Sample), true, MaxDisplayWidth);

            // For a version request only the heading is returned, without usage or errors.
            if (res == WindowsParsedResult.VersionRequested)
                return helpString.Heading;

            // The usage heading produced by the default builder is swapped for the custom
            // builder's wording.
            var strWithImproveNewLines = NewLineFix(helpString.ToString().Replace(defaultBuilder.UsageHeadingText(), newBuilder.UsageHeadingText()), newBuilder);

            return HelpDashesFix(strWithImproveNewLines);
        }

        static string NewLineFix(string helpString, SentenceBuilder newBuilder)
        {
            // Each listed heading starts after an extra newline and takes the custom builder's
            // wording.
            helpString = helpString.Replace("ERRORS(S):", $"{Environment.NewLine}{newBuilder.ErrorsHeadingText()}");
            helpString = helpString.Replace("USAGE:", $"{Environment.NewLine}{newBuilder.UsageHeadingText()}");
            helpString = helpString.Replace("EXAMPLES:", $"{Environment.NewLine}{newBuilder.UsageHeadingText()}");
            helpString = ExamplesIndentFix(helpString, "EXAMPLES:");
            return helpString;
        }

        static string ExamplesIndentFix(string helpString, string exampleStartString)
        {
            // Only the text between the marker and the first blank line is changed; if the marker
            // or a blank line is missing, the text is returned unchanged.
            var index = helpString.IndexOf(exampleStartString, System.StringComparison.Ordinal);
            if (index == -1)
                return helpString;

            var fromIndex = index + exampleStartString.Length;
            var exampleLength = helpString.Substring(fromIndex).IndexOf(Environment.NewLine+Environment.NewLine, System.StringComparison.Ordinal);
            if (exampleLength == -1)
                return helpString;

            // For example, a line ending in a colon, such as a description of using the debug
            // level, has the command line that follows it indented by two more spaces.
            var exampleString = helpString.Substring(fromIndex, exampleLength).
                Replace(":" + Environment.NewLine, ":" + Environment.NewLine + "  "); // Used for quote on new command lines

            helpString = helpString.Remove(fromIndex, exampleLength);
            helpString = helpString.Insert(fromIndex, exampleString);

            return helpString;
        }

        //Make help switch to follow npm style convention
        static string HelpDashesFix(string helpString)
        {
            // Matches an option line with a short and a long name: a newline, two spaces, then
            // something like "l, loglevel".
            if (System.Text.RegularExpressions.Regex.Match(helpString, "\n  ([a-z]), ([a-z]*)").Success)
            {
                // "l, loglevel" becomes "-l, --loglevel", three characters longer. Help and
                // version gain "--" plus a space, also three characters, so the description
                // columns stay aligned.
                helpString = System.Text.RegularExpressions.Regex.Replace(helpString, "\n  ([a-z]), ([a-z]*)", "\n  -$1, --$2");
                helpString = System.Text.RegularExpressions.Regex.Replace(helpString, @"\n  (help)", "\n  --$1 ");
                helpString = System.Text.RegularExpressions.Regex.Replace(helpString, @"\n  (version)", "\n  --$1 ");
            }
            else
            {
                // Without short and long pairs, the two spaces after help or version are replaced
                // by two dashes, keeping the width: "help  " becomes "--help".
                helpString = System.Text.RegularExpressions.Regex.Replace(helpString, @"\n  (help)  ", "\n  --$1");
                helpString = System.Text.RegularExpressions.Regex.Replace(helpString, @"\n  (version)  ", "\n  --$1");
            }


            return helpString;
        }
    }
}
