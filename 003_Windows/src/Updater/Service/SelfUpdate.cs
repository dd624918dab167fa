/*
 * Replaces the installed update service with the files of the running program, then reinstalls and
 * starts it. Update stops the service, copies this process's base directory to the install
 * location read from the registry, and sets the registry "upgraded" flag. A failure in those steps
 * is only logged, so the service is still reinstalled afterwards. Reinstalling means uninstalling
 * until the service reports NotInstalled, installing it with the "service" verb, setting its
 * failure-recovery actions, and confirming that it is installed. That whole cycle is retried up to
 * five times.
 */
using System;
using Microsoft.Win32;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;
using Windows.Shared.Pipe.Interfaces;
using Windows.Shared.Resources;
using Windows.Shared.Service;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Utils;

namespace Windows.Updater.Service
{
	public static class SelfUpdate
	{
		private const int MaxTriesGetStatus = 5;
		private const int StatusRetrySleepTime = 1000;
		private const int MaxTriesService = 5;
		private const int InstallRetrySleepTime = 1500;

		public static void Update()
		{
			var destinationPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterInstallLocationQuery);

			var sourceDir = AppDomain.CurrentDomain.BaseDirectory;

			try
			{
				Log.Info($"Stopping and waiting for service to end");
				ServiceStatus.StopServiceAndWaitForExit($"EvsatixUpdateService");
				
				Log.Info($"Copy dir {sourceDir} to {destinationPath}");
				global::Shared.Utility.Filesystem.CopyFiles(sourceDir, destinationPath);

				Log.Info("Upgrade complete, write to register");
				RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, 1);
			}
			catch (Exception e)
			{
				// Something wrong happend, continue install to make sure the service restarts
				Log.Info($"{e.Message} and {e.StackTrace}");
			}	

			// The counter is declared outside the loop so its final value tells success from
			// exhaustion. A break on success leaves i below 5. Five failed attempts, with 1500 ms
			// sleeps between them, leave i at 5.
			var i = 0;
			for (; i < MaxTriesService; i++)
			{
				if (InstallAndStartService($"EvsatixUpdateService", "EvsaTix SDP Update Service"))
				{
					break;
				}

				System.Threading.Thread.Sleep(InstallRetrySleepTime);
			}
			
			if (i == MaxTriesService)
			{
				Log.Error($"Could not install and start service!");
				return;
			}
					
			Log.Info($"Service successfully installed!");
		}

		private static bool InstallAndStartService(string serviceName, string serviceDisplayName)
		{
			var curState = ServiceInstaller.GetServiceStatus(serviceName);

			var i = 0;
			// curState is re-read after every uninstall attempt. If the service still exists after
			// five attempts spaced 1000 ms apart, the method gives up.
			for (; (curState != ServiceState.NotInstalled)
				&& (i < MaxTriesService); curState = ServiceInstaller.GetServiceStatus(serviceName), i++)
			{
				
				try
				{
					Log.Info($"Uninstalling current service '{serviceName}'");
					ServiceInstaller.Uninstall(serviceName);
				}
				catch (Exception e)
				{
					Log.Warn($"Could not uninstall current service '{e.Message}'");
				}

				System.Threading.Thread.Sleep(StatusRetrySleepTime);
			}

			if (curState != ServiceState.NotInstalled)
			{
				Log.Warn("Service was never fully removed");
				return false;
			}

			Log.Info("Service successfully removed");

			// The executable path is quoted so that spaces in the install path do not split the
			// service command line. The " service" argument then selects ServiceOptions in
			// Program.Main.
			var fullPath = "\"" + RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterServiceInstallLocationQuery) + "\"";

			try
			{
				Log.Info($"Installing and starting current service '{serviceName}'");
				ServiceInstaller.InstallAndStart(serviceName, serviceDisplayName, fullPath + " service");
				SetRecoveryOptions(serviceName);
			}
			catch (ApplicationException e)
			{
				Log.Warn($"Could not install current service '{serviceName}' in path '{fullPath}' with reason '{e.Message}'");
				return false;
			}
			catch (Exception e) when (e is InvalidOperationException || e is System.ComponentModel.Win32Exception)
			{
				Log.Warn($"Could not set restart options for service '{serviceName}' in path '{fullPath}' with reason '{e.Message}'");
				return false;
			}

			// The final result comes from asking the service manager whether the service exists,
			// not from the install call returning normally.
			return ServiceInstaller.ServiceIsInstalled(serviceName);
		}

		private static void SetRecoveryOptions(string serviceName)
		{
			int exitCode;
			using (var process = new System.Diagnostics.Process())
			{
				// http://technet.microsoft.com/en-us/library/cc742019.aspx
				var info = process.StartInfo;
				info.FileName = "sc";
				info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
				// Runs "sc failure" so the service restarts 5000 ms after a crash. The failure
				// count resets after 30 seconds without a failure.
				info.Arguments = $"failure \"{serviceName}\" reset= 30 actions= restart/5000";

				process.Start();
				process.WaitForExit();

				exitCode = process.ExitCode;
			}

			// A nonzero sc exit code becomes an exception, so InstallAndStartService reports the
			// attempt as failed and the caller retries it.
			if (exitCode != 0)
			{
				throw new InvalidOperationException();
			}
		}
	}
}
