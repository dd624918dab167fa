/*
 * Keeps credentials in a memory field instead of persistent storage and hands them out once.
 * FetchCredentials returns the stored pair and resets the field, so a second fetch without a new
 * store yields the empty pair.
 */
using Torlavio.Stratus.WindowsClient.SettingsManagement;
using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;

namespace Torlavio.Stratus.WindowsClient.Plap.Configuration
{
    public class PlapSecureStorage : SecureStorageBase
    {
        private Credentials _credentials = NullCredentials;

        public PlapSecureStorage(ICertificateManager certificateManager, Keychain keychain)
            : base(certificateManager, keychain)
        {}

        public override Credentials FetchCredentials()
        {
            var credentials = _credentials;
            _credentials = NullCredentials;
            return credentials;
        }

        public override void StoreCredentials(Credentials credentials)
        {
            _credentials = credentials;
        }

        public override void RemoveCredentials()
        {
            _credentials = NullCredentials;
        }

        /// <summary>
        /// This shared instance with an empty name and password marks "no credentials" for every
        /// reset.
        /// </summary>
        private static readonly Credentials NullCredentials = new Credentials("", "");
    }
}
