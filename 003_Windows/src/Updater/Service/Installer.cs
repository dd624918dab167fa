/*
 * Accepts an installer path, checks it, and runs the installer silently on a background thread,
 * allowing one installation at a time. RunFromPath refuses the file unless it is a local absolute
 * path to an existing file of at most 150 MB. It then copies the file to a uniquely named temp
 * file, narrows that copy's permissions and verifies its certificate, all under a lock. Only after
 * every check passes does it set the in-progress flag. The worker thread shows a UI and runs the
 * installer, retrying for as long as the user asks. On success it starts the bootloader found in
 * the registry, then deletes the copy and clears the flag.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using Torlavio.Stratus.WindowsClient.Updater;
using Shared.Debug;
using Shared.Utility.Thread;
using Windows.Shared;
using Windows.Shared.Resources;
using Windows.Shared.SettingsManagement;
using Windows.Shared.Updater;

namespace Windows.Updater.Service
{
    public class Installer : IDisposable
    {
        /// <summary>
        /// Makes the check and set of _installationInProgress atomic, so two concurrent RunFromPath
        /// calls cannot both start an installation.
        /// </summary>
        private readonly object _installationLock = new object();

        private const string BootloaderOptions = "self";
        /// <summary>
        /// 150 * 1024 * 1024 = 157286400 bytes; a file of exactly this size passes, and one of
        /// 157286401 bytes is refused.
        /// </summary>
        private const long AllowedMaxFileSize = 157286400; // 150 MB 
        /// <summary>
        /// Set by RunFromPath after all checks pass, and cleared by StartInstallation when the
        /// worker finishes or by Dispose.
        /// </summary>
        private bool _installationInProgress;

        /// <summary>
        /// Only clears the flag; it does not stop an installer thread that is already running.
        /// </summary>
        public void Dispose()
        {
            _installationInProgress = false;
        }

        public bool RunFromPath(string path)
        {
            // A fresh Guid gives each call its own file name, so File.Copy, which does not
            // overwrite, never meets a leftover from an earlier run.
            string tempInstallerPath = Path.Combine(ProgramPaths.TempEvsaTixPath, Guid.NewGuid() + " installer.exe");
            Log.Info("Installer file will be copied to " + tempInstallerPath);

            lock (_installationLock)
            {
                if (_installationInProgress)
                {
                    Log.Warn("An installation is already in progress");
                    return false;
                }

                // A relative or malformed path is refused like a network one.
                if (!Uri.TryCreate(path, UriKind.Absolute, out var uri) || uri.IsUnc)
                {
                    Log.Warn("Installer in path " + path + " is not a local absolute path");
                    return false;
                }

                // File.Exists also returns false for a directory or an unreadable path, so those
                // are refused here too.
                if (!File.Exists(path))
                {
                    Log.Warn("Installer in path " + path + " doesn't exist");
                    return false;
                }

                if (new FileInfo(path).Length > AllowedMaxFileSize)
                {
                    Log.Warn("Installer in path " + path + " is bigger than 150 MB.");
                    return false;
                }
                // Permissions and the certificate are checked on the copy, which is the same file
                // that is later executed, not on the caller's path.
                if (!CopyFileToTemp(path, tempInstallerPath))
                {
                    return false;
                }

                // Permissions are narrowed before the certificate check, so the copy is already
                // limited to the current account when it is verified and run.
                if (!RestrictedPermissions(tempInstallerPath))
                {
                    File.Delete(tempInstallerPath);
                    return false;
                }

                if (!Verification.VerifyCert(tempInstallerPath))
                {
                    Log.Warn("Certificate could not be verified");
                    File.Delete(tempInstallerPath);
                    return false;
                }
                // Set while still holding the lock and only after success, so a refused call never
                // blocks later ones.
                _installationInProgress = true;
            }

            // Returning true means the installation was started, not that it succeeded; the
            // outcome is only logged by the worker thread.
            LongThread.Run(() => StartInstallation(tempInstallerPath), "installer_thread");
            return true;
        }

        /// <summary>
        /// A failure to create the directory is only logged; if the directory is missing, the
        /// following copy throws and the method returns false.
        /// </summary>
        private static bool CopyFileToTemp(string path, string newPath)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(newPath));
            }
            catch (Exception e)
            {
                Log.Warn("Failed to create directory. " + e.Message);
            }

            try
            {
                File.Copy(path, newPath);
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("Copy failure. " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Disables inherited rules and removes every explicit rule, leaving only full control for
        /// the current account. Off Windows, where Mono has no file ACLs, the copy (owned by the
        /// current account, which made it) gets the mode 0700 through Mono.Posix.
        /// </summary>
        private static bool RestrictedPermissions(string filePath)
        {
            try
            {
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                {
                    // The type is loaded by name with throwOnError set, so a missing Mono.Posix
                    // throws, and the catch below turns that into false.
                    var unixFile = Activator.CreateInstance(Type.GetType("Mono.Unix.UnixFileInfo, Mono.Posix, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true), filePath);
                    var permissions = unixFile.GetType().GetProperty("FileAccessPermissions");
                    // The enum value is parsed from its name into the property's own type, because
                    // that type is only reached through reflection.
                    permissions.SetValue(unixFile, Enum.Parse(permissions.PropertyType, "UserReadWriteExecute"));
                    return true;
                }

                var file = new FileInfo(filePath);
                var ac = file.GetAccessControl();
                // The second argument, false, drops inherited rules instead of copying them in as
                // explicit ones.
                ac.SetAccessRuleProtection(true, false);

                foreach (FileSystemAccessRule fsar in ac.GetAccessRules(true, true, typeof(NTAccount)))
                {
                    ac.RemoveAccessRule(fsar);
                }

                ac.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().Name,
                    FileSystemRights.FullControl, AccessControlType.Allow));

                // None of the changes above take effect until the modified descriptor is written
                // back here.
                File.SetAccessControl(filePath, ac);
                    return true;
            }
            catch (Exception ex)
            {
                Log.Warn("Permission failure. " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Runs on the installer thread. An exception skips the delete of the temp copy but not the
        /// flag reset, so later installations can still start.
        /// </summary>
        private void StartInstallation(string path)
        {
            Log.Info("Running verified installer");

            try
            {
                if (InstallClient(path))
                {
                    SuccessfulInstallation();
                }
                File.Delete(path);
            }
            catch (Exception e)
            {
                Log.Warn("Failure during installation " + e.Message + " and reason " + e.StackTrace);
            }

            _installationInProgress = false;
        }

        /// <summary>
        /// Shows the UI, then runs the installer with "/S /X" in a loop. An attempt counts as
        /// success only if the run starts and VerifyExitCode accepts its code. After a failure,
        /// ShowErrorAndGetInput decides whether to retry with the same file; false ends the loop.
        /// Returns false if the UI cannot start or the loop is left, and the using block disposes
        /// the UI on every path.
        /// </summary>
        private static bool InstallClient(string installerPath)
        {
            using (var ui = new InstallationUi())
            {
                Log.Debug("Starting installer UI");
                if (!ui.Start())
                {
                    Log.Warn("Could not start updater UI");
                    return false;
                }

                while (true)
                {
                    ui.Show();
                    int exitCode;
                    if (InstallerUtils.RunInstaller(installerPath, out exitCode, "/S /X") &&
                        InstallerUtils.VerifyExitCode(exitCode))
                    {
                        Log.Info("Client was successfully installed");
                        return true;
                    }

                    Log.Warn(
                        $"Installer failed with exit code {exitCode}");
                    if (!ui.ShowErrorAndGetInput())
                    {
                        break;
                    }

                    Log.Info("Retry installation");
                }

                Log.Info("User pressed cancel");
                return false;
            }
        }

        /// <summary>
        /// The bootloader gets the option "self". A failure to start it is only logged, so the
        /// installation still counts as done and the temp copy is still deleted.
        /// </summary>
        private static void SuccessfulInstallation()
        {
            string bootloaderPath = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterBootloaderInstallLocationQuery);
            Log.Info("Start update service upgrade process");
            Log.Debug("Starting bootloader in path " + bootloaderPath);

            try
            {
                System.Diagnostics.Process.Start(bootloaderPath, BootloaderOptions);
            }
            catch (Exception e)
            {
                Log.Warn("Could not start bootloader in path " + bootloaderPath + " due to " + e.Message);
            }
        }
    }
}
