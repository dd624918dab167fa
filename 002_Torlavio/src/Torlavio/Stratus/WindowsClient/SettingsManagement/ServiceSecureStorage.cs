/*
 * Concrete secure storage that keeps credentials in the Keychain inherited from SecureStorageBase
 * and leaves the base class's SPA config methods as no-ops.
 */
using Shared.Client.App.Interfaces;
using Shared.Cryptography.Interface.Certificate;
using Shared.Client.Tokens;

namespace Torlavio.Stratus.WindowsClient.SettingsManagement
{
    public class ServiceSecureStorage : SecureStorageBase
    {
        public ServiceSecureStorage(ICertificateManager certificateManager, Keychain keychain) : base(certificateManager, keychain)
        {
        }

        public override Credentials FetchCredentials()
        {
            return Keychain.GetCredentials();
        }

        public override void StoreCredentials(Credentials credentials)
        {
            Keychain.StoreCredentials(credentials);
        }

        public override void RemoveCredentials()
        {
            Keychain.RemoveCredentials();
        }
    }
}
