/*
 * Adds MapResult-style extension methods to WindowsParser<object>, which route a parse outcome to
 * one of up to five typed handlers or to an error handler. Every overload funnels into
 * GenericMapping and pads the unused type slots with IEnumerable<Error> and notParsedFunc, so the
 * six-slot MapResult call on the inner result type-checks. The WithFirstIfNoVerb overloads pass
 * true, so a missing verb runs the first handler on a default T1. The plain overloads pass false,
 * so a missing verb prints help. Any result other than Error, NoVerb or VersionRequested goes to
 * the library's MapResult on InnerParsed.
 */
using System;
using System.Collections.Generic;
using CommandLine;

namespace WindowsShared.CommandLine
{
    public static class WindowsParserResultExtensions
    {
        #region MapResultInclFirst

        /// <summary>
        /// Single-handler form. T1 acts as the default options type, so a NoVerb result builds new
        /// T1() and calls parsedFunc1 instead of printing help. The other five slots all receive
        /// notParsedFunc.
        /// </summary>
        public static TResult MapResultWithFirstIfNoVerb<T1, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new()=>
          GenericMapping<T1, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, true);

        /// <summary>
        /// Same default-to-T1 behaviour with a second typed handler. Slots three to six are padded
        /// with notParsedFunc.
        /// </summary>
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new()=>
          GenericMapping<T1, T2, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, true);

        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<T3, TResult> parsedFunc3,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, T2, T3, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, parsedFunc3, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, true);

        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, T4, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<T3, TResult> parsedFunc3,
          Func<T4, TResult> parsedFunc4,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, T2, T3, T4, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, parsedFunc3, parsedFunc4, notParsedFunc, notParsedFunc, notParsedFunc, true);

        /// <summary>
        /// Five-handler form, which leaves only the sixth slot padded. The new() constraint sits on
        /// T1 alone because GenericMapping constructs only T1.
        /// </summary>
        public static TResult MapResultWithFirstIfNoVerb<T1, T2, T3, T4, T5, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<T3, TResult> parsedFunc3,
          Func<T4, TResult> parsedFunc4,
          Func<T5, TResult> parsedFunc5,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, T2, T3, T4, T5, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, parsedFunc3, parsedFunc4, parsedFunc5, notParsedFunc, notParsedFunc, true);
        #endregion MapResultInclFirst

        #region MapResult

        /// <summary>
        /// Plain form that passes false, so NoVerb joins Error and VersionRequested in printing
        /// help and calling notParsedFunc. T1 still needs new() only because GenericMapping
        /// declares that constraint.
        /// </summary>
        public static TResult MapResult<T1, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, false);

        public static TResult MapResult<T1, T2, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new()=>
          GenericMapping<T1, T2, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, false);

        public static TResult MapResult<T1, T2, T3, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<T3, TResult> parsedFunc3,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, T2, T3, IEnumerable<Error>, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, parsedFunc3, notParsedFunc, notParsedFunc, notParsedFunc, notParsedFunc, false);

        public static TResult MapResult<T1, T2, T3, T4, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<T3, TResult> parsedFunc3,
          Func<T4, TResult> parsedFunc4,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, T2, T3, T4, IEnumerable<Error>, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, parsedFunc3, parsedFunc4, notParsedFunc, notParsedFunc, notParsedFunc, false);

        public static TResult MapResult<T1, T2, T3, T4, T5, TResult>(
          this WindowsParser<object> windowsParsed,
          Func<T1, TResult> parsedFunc1,
          Func<T2, TResult> parsedFunc2,
          Func<T3, TResult> parsedFunc3,
          Func<T4, TResult> parsedFunc4,
          Func<T5, TResult> parsedFunc5,
          Func<IEnumerable<Error>, TResult> notParsedFunc)
          where T1 : new() =>
          GenericMapping<T1, T2, T3, T4, T5, IEnumerable<Error>, TResult>(windowsParsed, parsedFunc1, parsedFunc2, parsedFunc3, parsedFunc4, parsedFunc5, notParsedFunc, notParsedFunc, false);
        #endregion MapResult

        /// <summary>
        /// Shared dispatcher behind every overload. The checks run in a fixed order, and the
        /// default-verb test must come before the failure test because NoVerb appears in both. If
        /// the order were reversed, the WithFirstIfNoVerb overloads would print help instead of
        /// running the T1 handler.
        /// </summary>
        private static TResult GenericMapping<T1, T2, T3, T4, T5, T6, TResult>(
            WindowsParser<object> windowsParsed,
            Func<T1, TResult> parsedFunc1,
            Func<T2, TResult> parsedFunc2,
            Func<T3, TResult> parsedFunc3,
            Func<T4, TResult> parsedFunc4,
            Func<T5, TResult> parsedFunc5,
            Func<T6, TResult> parsedFunc6,
            Func<IEnumerable<Error>, TResult> notParsedFunc,
            Boolean firstAsDefaultIfNoVerb = false) where T1 : new()
        {
            if(firstAsDefaultIfNoVerb && windowsParsed.Result == WindowsParsedResult.NoVerb)
            {
                // The handler receives a default-constructed T1, so each option holds only what
                // its constructor and initializers set, not values from the command line.
                return parsedFunc1(new T1());
            }

            if(windowsParsed.Result == WindowsParsedResult.Error || 
                windowsParsed.Result == WindowsParsedResult.NoVerb || 
                windowsParsed.Result == WindowsParsedResult.VersionRequested)
            {
                // Help is written to the parser's Output before the handler runs, and the handler
                // then gets an empty list. Inspecting the errors therefore cannot tell Error,
                // NoVerb and VersionRequested apart.
                windowsParsed.Output.Write(windowsParsed.HelpText);
                return notParsedFunc(new List<Error>());
            }

            // Not our arguments we parsed, proceed to parent and let CommandLine parse and show error
            return windowsParsed.InnerParsed.MapResult(parsedFunc1, parsedFunc2, parsedFunc3, parsedFunc4, parsedFunc5, parsedFunc6, notParsedFunc);
        }
    }
}
