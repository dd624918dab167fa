/*
 * Customizes help wording for the command-line library. Three headings are replaced with fixed
 * text, and every other sentence comes from the library's default builder.
 */
using CommandLine;
using CommandLine.Text;
using System;
using System.Collections.Generic;

namespace WindowsShared.CommandLine
{
    public class WindowsSentenceBuilder : SentenceBuilder
    {
        private readonly SentenceBuilder _defaultBuilder;

        public WindowsSentenceBuilder()
        {
            // SentenceBuilder.Create() supplies the default builder. The help, version,
            // error-format and option-group overrides return its delegates unchanged, so they
            // depend on this field being set here.
            _defaultBuilder = SentenceBuilder.Create();
        }

        public override Func<string> RequiredWord => () => "Required.";

        /// <summary>
        /// Fixed heading text that replaces the library's default errors heading.
        /// </summary>
        public override Func<string> ErrorsHeadingText => () => "ERRORS(S):";

        public override Func<string> UsageHeadingText => () => "EXAMPLES:";

        public override Func<bool, string> HelpCommandText => _defaultBuilder.HelpCommandText;

        public override Func<bool, string> VersionCommandText => _defaultBuilder.VersionCommandText;

        public override Func<Error, string> FormatError => _defaultBuilder.FormatError;

        public override Func<IEnumerable<MutuallyExclusiveSetError>, string> FormatMutuallyExclusiveSetErrors => _defaultBuilder.FormatMutuallyExclusiveSetErrors;

        public override Func<string> OptionGroupWord => _defaultBuilder.OptionGroupWord;
    }
}
