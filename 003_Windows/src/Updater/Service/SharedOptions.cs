/*
 * Declares the updater's command-line verbs on a shared WindowsOptions base. "service" runs the
 * update service, "self" runs self-update, and the hidden "--s" is accepted as an older spelling
 * of self-update.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;
using WindowsShared.CommandLine;

namespace Windows.Updater.Service
{
	public class SharedOptions : WindowsOptions
	{
		/// <summary>
		/// Supplies the usage examples that the command-line library prints in its help text.
		/// </summary>
		[Usage]
		public static IEnumerable<Example> Examples => CreateExamples<SharedOptions>();
	}

	[Verb("--s", HelpText = "Backward compatible verb for old version", Hidden=true)]
	public class SelfUpdateBackwardOptions : SharedOptions
	{
	}

	[Verb("self", HelpText = "Run application in self update mode")]
	public class SelfUpdateOptions : SharedOptions
	{
	}

	[Verb("service", HelpText = "Run application in service mode")]
	public class ServiceOptions : SharedOptions
	{
	}
}
