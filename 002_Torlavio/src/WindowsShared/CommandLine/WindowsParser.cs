/*
 * Immutable bundle of one parse outcome: the coarse result kind, the library's parser result, the
 * help text built for it and the writer it is meant for.
 */
using System.IO;
using CommandLine;

namespace WindowsShared.CommandLine
{
    public class WindowsParser<TResult>
    {
        public readonly WindowsParsedResult Result;
        public readonly ParserResult<TResult> InnerParsed;
        public readonly string HelpText;
        public readonly TextWriter Output;

        public WindowsParser(WindowsParsedResult result, ParserResult<TResult> parsedResult, string helpText, TextWriter output)
        {
            Result = result;
            InnerParsed = parsedResult;
            HelpText = helpText;
            Output = output;
        }
    }
}
