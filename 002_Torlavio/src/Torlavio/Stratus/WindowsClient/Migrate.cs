/*
 * Moves per-user data left in an older layout into the current one. PreMigration runs up to three
 * independent jobs in parallel and blocks until all of them finish. The jobs relocate service
 * config folders out of an old local app-data folder (application migrations only), move
 * certificates from one current-user store to another, and rename credential targets from one
 * prefix to another. Each job catches and logs its own expected errors, so one failure does not
 * stop the others.
 */
namespace Torlavio.Stratus.WindowsClient
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.IO;
    using System.Threading.Tasks;

    using Shared.Client.App.Interfaces;
    using Shared.Debug;
    using Torlavio.Stratus.WindowsClient.SettingsManagement;

    using CredentialManagement;

    internal static class Migrate
    {
        internal static void PreMigration(MigrateType migrateType)
        {
            Log.Debug("Starting pre-migration tasks");
            List<Task> tasks = new List<Task>();
            TaskFactory taskFactory = new TaskFactory();

            switch (migrateType)
            {
                case MigrateType.Application:
                    // Only application migrations move config folders; system migrations go
                    // straight to the shared jobs below.
                    tasks.Add(taskFactory.StartNew(MoveEvsaTixConfigFromTorlavioToEldemex));

                    break;
                case MigrateType.System:
                    break;
            }

            tasks.Add(taskFactory.StartNew(MigrateCertificateFolderFromTorlavioToEvsaTix));

            tasks.Add(taskFactory.StartNew(MigrateKeychainTargetToEldemex));

            // Blocks the caller until every job ends; an exception not caught inside a job comes
            // out here as an AggregateException.
            Task.WaitAll(tasks.ToArray());
        }

        internal static void PostMigration(MigrateType migrateType, ISecureStorage secureStorage)
        {
        }

        private static void MoveEvsaTixConfigFromTorlavioToEldemex()
        {
            Log.Debug("Moving EvsaTix config from 'Torlavio' to 'Eldemex'");
            string localAppDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string sourcePath = localAppDataFolder + Path.DirectorySeparatorChar + "Torlavio";
            string configPath = GetDefaultExeConfigPath(ConfigurationUserLevel.PerUserRoamingAndLocal);
            var configDir = new DirectoryInfo(configPath).Parent?.Parent;
            string destinationPath = configDir?.FullName;

            if (destinationPath == null)
            {
                Log.Error("Cannot find the path for migration. Config Path: " + configPath);
                return;
            }

            string[] directories;

            try
            {
                Log.Debug("Find migration directories");
                directories = Directory.GetDirectories(sourcePath);
            }
            catch (DirectoryNotFoundException)
            {
                // No old folder means there is nothing to migrate, which is the usual case, so it
                // returns without logging.
                return;
            }
            catch (Exception err) when (err is ArgumentException || err is UnauthorizedAccessException)
            {
                Log.Warn("Unable to retreive directories during migration. '" + err.Message + "'");
                return;
            }

            Log.Debug("Moving all folders");
            foreach (string directory in directories)
            {
                try
                {
                    var dirInfo = new DirectoryInfo(directory);
                    // Only folders whose names start with one of the two service names are moved;
                    // all other folders stay where they are.
                    if (dirInfo.Name.StartsWith("EvsaTix_Service.exe") || dirInfo.Name.StartsWith("EvsaTix_SDP_Service.exe"))
                    {
                        // A folder that was not copied whole is kept.
                        if (CopyFolder(directory, destinationPath))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                }
                catch (Exception err) when (err is ArgumentException || err is UnauthorizedAccessException)
                {
                    Log.Warn("Directory '" + directory + "' failed to migrate '" + err.Message + "'");
                }
            }

            Log.Debug("Removing Torlavio folder");
            try
            {
                // Lists the folder again after the moves, and removes it only when no subfolders
                // remain.
                directories = Directory.GetDirectories(sourcePath);
                if (directories.Length == 0)
                {
                    Directory.Delete(sourcePath);
                }
            }
            catch (Exception err) when (err is ArgumentException || err is UnauthorizedAccessException || err is DirectoryNotFoundException)
            {
                Log.Warn("Unable to retreive directories the second time: '" + err.Message + "'");
            }
        }

        private static string GetDefaultExeConfigPath(ConfigurationUserLevel userLevel)
        {
            try
            {
                return ConfigurationManager.OpenExeConfiguration(userLevel).FilePath;
            }
            catch (ConfigurationException ex)
            {
                // When the config cannot be loaded, the ConfigurationException still carries the
                // file name it was reading, so the path is recovered from it.
                return ex.Filename;
            }
        }

        /// <summary>
        /// Recursively copies the files and subfolders of sourceDir into targetDir. It returns true
        /// only when every file and subfolder copied; each failure is logged and the rest are still
        /// copied. File.Copy does not overwrite, so a file that already exists in the target also
        /// counts as a failure, and the caller then keeps the source folder.
        /// </summary>
        private static bool CopyFolder(string sourceDir, string targetDir)
        {
            bool copied = true;
            try
            {
                Directory.CreateDirectory(targetDir);
            }
            catch (Exception err)
            {
                Log.Dump("Error copying folder '" + err.Message + "'");
                return false;
            }

            foreach (string file in Directory.GetFiles(sourceDir))
            {
                try
                {
                    File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)));
                }
                catch (Exception err)
                {
                    Log.Dump("Error copying file '" + err.Message + "'");
                    copied = false;
                }
            }

            foreach (string subDir in Directory.GetDirectories(sourceDir))
            {
                try
                {
                    // &= keeps a false from any depth, so one failed file deep in the tree marks
                    // the whole copy as incomplete.
                    copied &= CopyFolder(subDir, Path.Combine(targetDir, Path.GetFileName(subDir)));
                }
                catch (Exception err)
                {
                    Log.Dump("Error copying folder '" + err.Message + "'");
                    copied = false;
                }
            }

            return copied;
        }

        private static void MigrateCertificateFolderFromTorlavioToEvsaTix()
        {
            Log.Debug("Migrate certificate folders");
            var certQuery = new Windows.Shared.SettingsManagement.RegistryQuery(@"HKCU\Software\Microsoft\SystemCertificates\Torlavio\");
            // Checks the old store's registry key first, because opening an X509Store with
            // ReadWrite would create the store when it is missing.
            bool found = Windows.Shared.SettingsManagement.RegistryManager.RegKeyExists(certQuery, Microsoft.Win32.RegistryView.Default);
            if (!found)
            {
                return;
            }

            var fromCertStore = new System.Security.Cryptography.X509Certificates.X509Store(
                                    "Torlavio",
                                    System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            var toCertStore = new System.Security.Cryptography.X509Certificates.X509Store(
                                  "EvsaTix",
                                  System.Security.Cryptography.X509Certificates.StoreLocation.CurrentUser);
            try
            {
                fromCertStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                toCertStore.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadWrite);
                // Certificates are added to the target before they are removed from the source,
                // and the registry key goes last, so a failure part way leaves every certificate
                // in at least one store.
                toCertStore.AddRange(fromCertStore.Certificates);
                toCertStore.Close();
                fromCertStore.RemoveRange(fromCertStore.Certificates);
                fromCertStore.Close();
                Windows.Shared.SettingsManagement.RegistryManager.RemoveRegSubkey(certQuery, Microsoft.Win32.RegistryView.Default);
            }
            catch (Exception err)
            {
                Log.Warn("Failed to migrate certificate folder. '" + err.Message + "'");
            }
        }

        private static void MigrateKeychainTargetToEldemex()
        {
            MigrateKeychainTarget("EvsaTixXDP:", "EvsaTixSDP:");
        }

        private static void MigrateKeychainTarget(string oldName, string newName)
        {
            Log.Debug("Migrate keychain");
            // The trailing * loads every credential whose target starts with the old prefix.
            using (var credentialSet = new CredentialSet(oldName + "*"))
            {
                credentialSet.Load();

                Parallel.ForEach(credentialSet, (credential, state) =>
                {
                    // Replaces only the leading prefix: oldName + "abc" becomes newName + "abc".
                    string newTarget = newName + credential.Target.Substring(oldName.Length);
                    Log.Info("Renaming credential '$" + credential.Target + "' to '$" + newTarget + "'.");
                    // The copy is saved under the new target before the original is deleted, so
                    // the value always exists under at least one name.
                    using (var clonedCredential = CloneCredential(credential, newTarget))
                    {
                        clonedCredential.Save();
                    }

                    credential.Delete();
                });
            }
        }

        /// <summary>
        /// Copies every credential field except the target, which is replaced.
        /// </summary>
        private static Credential CloneCredential(Credential original, string target)
        {
            return new Credential
            {
                Description = original.Description,
                Password = original.Password,
                PersistanceType = original.PersistanceType,
                SecurePassword = original.SecurePassword,
                Target = target,
                Type = original.Type,
                Username = original.Username
            };
        }
    }
}
