/*
 * Implements ISslProvider over the native OpenSSL shim: key generation and certificate bundling.
 */
using System;
using Shared.Client.Types.RsaKey;
using Shared.Openssl;

namespace Shared.Client.Logic.Provider
{
    internal class OpenSslProvider : ISslProvider
    {
        public RsaKeyPair GenerateKeyPair()
        {
            // The shim returns both 4096-bit keys as one comma-separated string. The second part
            // is passed first to the RsaKeyPair constructor.
            var rsaKeyString = OpenSslWrapper.shim_rsa_keygen(4096);
            var keys = rsaKeyString.Split(new[]{','});
            return new RsaKeyPair(keys[1], keys[0]);
        }

        public string CreateCertificate(RsaKeyPair rsaKeyPair, String signedClientCertificate)
        {
            return OpenSslWrapper.shim_pkcs12_create(signedClientCertificate, rsaKeyPair.PrivateKey);
        }
    }
}
