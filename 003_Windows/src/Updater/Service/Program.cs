/*
 * Entry point for the updater. It parses one of three verbs: "service", "self", or the hidden
 * legacy "--s". It sets the log level from the parsed options, falling back to Info when parsing
 * fails. Then it dispatches either to the Windows update service or to the self-update routine.
 * Each mode writes its own log file under the EvsaTix program-data folder, and the process exit
 * code is taken from whichever routine ran.
 */
using CommandLine;
using Shared.Debug;
using Shared.Utility;
using WindowsShared.CommandLine;
using Windows.Shared.Resources;
using Windows.Shared.Service;

namespace Windows.Updater.Service
{
	static class Program
	{
		private const int ExitCodeSuccess = 0;
		private const int ExitCodeFailure = -1;
		private const int ExitCodeInvalidArguments = 10;

		
		[System.STAThreadAttribute()]
		static void Main(string[] args)
		{
			// The exit code is set to failure first, so it stays -1 if an exception escapes before
			// MapResult assigns the real result.
			System.Environment.ExitCode = ExitCodeFailure;

			WindowsParser<object> result = WindowsCommandLineParser.Parse<ServiceOptions, SelfUpdateOptions, SelfUpdateBackwardOptions>(args, System.Console.Out);
			var versionString = "ApplicationVersion: " + global::Shared.Utility.Version.ApplicationVersion.Current().Version;
			result.InnerParsed
				.WithParsed<WindowsOptions>(options =>
				{
					Log.Level = options.GetParsedLogLevel();
				})
				.WithNotParsed(errors =>
				{
					//Use default loglevel to show early console errors
					Log.Level = LogLevel.Info;
				});
			
			// The legacy "--s" verb carries no options of its own. It runs self-update with a
			// fresh SelfUpdateOptions, so it behaves exactly like "self".
			System.Environment.ExitCode = result.MapResult(
				(ServiceOptions opts) => RunServiceOptions(opts, versionString),
				(SelfUpdateOptions opts) => RunSelfUpdateOptions(opts, versionString),
				(SelfUpdateBackwardOptions opts) => RunSelfUpdateOptions(new SelfUpdateOptions(), versionString),
				errs => ExitCodeFailure);

			Log.Info("Exiting");
		}

		private static int RunServiceOptions(ServiceOptions options, string versionString)
		{
			//create log file on service path
			Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath("EvsaTix"), "updater");
			Log.Info(versionString);
			
			Log.Info($"Starting in update service mode");
			WindowsService.Start(new UpdateService());

			return ExitCodeSuccess;
		}

		private static int RunSelfUpdateOptions(SelfUpdateOptions options, string versionString)
		{
			//create log file on service path
			Log.Logger = new FileLog(ProgramPaths.GetProgramDataPath("EvsaTix"), "updater_bootloader");
			Log.Info(versionString);

			Log.Info($"Starting in self update mode");
			SelfUpdate.Update();

			return ExitCodeSuccess;
		}

	}
}
