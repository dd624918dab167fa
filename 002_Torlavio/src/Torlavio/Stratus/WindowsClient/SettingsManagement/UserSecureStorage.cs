using Shared.Client.Tokens;
using Shared.Cryptography.Interface.Certificate;

namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    /// <summary>
    /// Secure storage of the per-user client. Credentials are values of the user's keychain, apart
    /// from the service's, so a wipe removes them with the rest.
    /// </summary>
    public class UserSecureStorage : SecureStorageBase
    {
        private const string UsernameKey = "Username";
        private const string PasswordKey = "Password";

        public UserSecureStorage(ICertificateManager certificateManager, Keychain keychain) : base(certificateManager, keychain)
        {
        }

        /// <summary>
        /// Empty parts when none are stored.
        /// </summary>
        public override Credentials FetchCredentials()
        {
            return new Credentials(Keychain.GetCustomValue(UsernameKey) ?? "", Keychain.GetCustomValue(PasswordKey) ?? "");
        }

        public override void StoreCredentials(Credentials credentials)
        {
            Keychain.StoreCustomValue(UsernameKey, credentials.Username ?? "");
            Keychain.StoreCustomValue(PasswordKey, credentials.Password ?? "");
        }

        public override void RemoveCredentials()
        {
            Keychain.RemoveCustomValue(UsernameKey);
            Keychain.RemoveCustomValue(PasswordKey);
        }
    }
}
