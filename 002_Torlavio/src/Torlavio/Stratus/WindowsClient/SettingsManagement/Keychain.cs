/*
 * Wraps the Windows Credential Manager, through the CredentialManagement library, as a key store
 * that persists on the local computer. Login credentials live under one fixed generic target.
 * Custom values are kept as the password of a generic credential whose target is the instance
 * prefix plus the caller's key. RenameKeys and Wipe find keys by prefix with a trailing wildcard.
 */
namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    using System;

    using Shared.Client.Tokens;
    using Shared.Debug;

    using CredentialManagement;

    public class Keychain
    {
        /// <summary>
        /// Prepended to every custom key; the default matches the prefix the migration renames
        /// credentials to.
        /// </summary>
        private readonly string _targetPrefix;

        public Keychain(string targetPrefix = "EvsaTixSDP:")
        {
            _targetPrefix = targetPrefix;
        }

        public void StoreCredentials(Credentials clientCredentials)
        {
            using (var saveCred = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Username = clientCredentials.Username,
                Password = clientCredentials.Password,
                Target = "EvsaTix"
            })
            {
                saveCred.Save();
            }
        }

        public Credentials GetCredentials()
        {
            using (var savedCred = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = "EvsaTix"
            })
            {
                savedCred.Load();

                // Null username or password fields become empty strings, so callers always get
                // non-null values.
                return new Credentials(savedCred.Username ?? "", savedCred.Password ?? "");
            }
        }

        public void RemoveCredentials()
        {
            using (var credential = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = "EvsaTix"
            })
            {
                credential.Load();
                credential.Delete();
            }
        }

        public void StoreCustomValue(string target, string value)
        {
            using (var saveCred = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Password = value,
                Target = _targetPrefix + target
            })
            {
                saveCred.Save();
            }
        }

        public string GetCustomValue(string target)
        {
            using (var savedCred = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = _targetPrefix + target
            })
            {
                savedCred.Load();
                // The custom value lives in the password field; no username is stored with it.
                return savedCred.Password;
            }
        }

        public void RemoveCustomValue(string target)
        {
            using (var savedCred = new Credential
            {
                Type = CredentialType.Generic,
                PersistanceType = PersistanceType.LocalComputer,
                Target = _targetPrefix + target
            })
            {
                savedCred.Load();
                savedCred.Delete();
            }
        }

        public void RenameKeys(string oldPrefix, string newPrefix)
        {
            using (var credentialSet = new CredentialSet(_targetPrefix + oldPrefix + "*"))
            {
                credentialSet.Load();

                foreach (Credential credential in credentialSet)
                {
                    // Strips the whole old prefix and rebuilds the target: with prefix P, old a
                    // and new b, target Pa.x becomes Pb.x.
                    string newTarget = _targetPrefix + newPrefix + credential.Target.Substring((_targetPrefix + oldPrefix).Length);
                    Log.Info("Renaming credential '$" + credential.Target + "' to '$" + newTarget + "'.");
                    // The same object is deleted under its old target, given the new target and
                    // saved again, so each credential is rewritten rather than cloned.
                    credential.Delete();

                    credential.Target = newTarget;
                    credential.Save();
                }
            }
        }

        public void Wipe()
        {
            using (var credentialSet = new CredentialSet(_targetPrefix + "*"))
            {
                credentialSet.Load();

                foreach (Credential credential in credentialSet)
                {
                    credential.Delete();
                }
            }

            // The credentials are kept under a fixed target outside the prefix.
            RemoveCredentials();
        }
    }
}
