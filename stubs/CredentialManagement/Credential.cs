// Stands in for the CredentialManagement package, a wrapper of the Windows Credential Manager,
// which NuGet does not serve. Credentials are kept in a file of the account (see CredentialFile).
using System;
using System.Net;
using System.Security;

namespace CredentialManagement
{
    /// <summary>
    /// One credential, addressed by its target name (case-insensitive, as in the Credential
    /// Manager). Load and Delete return false when the store has no such target.
    /// </summary>
    public class Credential : IDisposable
    {
        private string _password;

        public string Target { get; set; }
        public string Username { get; set; }
        public string Description { get; set; }
        public CredentialType Type { get; set; }
        public PersistanceType PersistanceType { get; set; }

        /// <summary>
        /// Empty, never null, when no password is set.
        /// </summary>
        public string Password
        {
            get => _password ?? string.Empty;
            set => _password = value;
        }

        public SecureString SecurePassword
        {
            get => new NetworkCredential(string.Empty, Password).SecurePassword;
            set => Password = new NetworkCredential(string.Empty, value).Password;
        }

        public bool Save()
        {
            return CredentialFile.Update(credentials =>
            {
                credentials[Target] = this;
                return true;
            });
        }

        public bool Load()
        {
            return CredentialFile.Read(credentials =>
            {
                if (!credentials.TryGetValue(Target, out var stored))
                {
                    return false;
                }

                Username = stored.Username;
                Password = stored.Password;
                Description = stored.Description;
                Type = stored.Type;
                PersistanceType = stored.PersistanceType;
                return true;
            });
        }

        public bool Delete()
        {
            return CredentialFile.Update(credentials => credentials.Remove(Target));
        }

        public void Dispose()
        {
        }
    }
}
