/*
 * Builds the storage key for on-boarding cookies from hyphen-joined parts: "onboardingcookie", the
 * CA certificate's SHA-256 fingerprint as lowercase hex without colons, the provider's basic key,
 * and optionally the device id. The result is null when the provider supplies no basic key.
 */
using System.Text.RegularExpressions;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOnBoarding
    {
        public static string DistinguishedOnBoardingCookieKey(string caCertificate, IdentityProvider provider, DeviceInfo deviceInfo, bool includeDeviceId)
        {
            var basicKey = provider.CreateDistinguishedOnBoardingCookieKey();
            if (string.IsNullOrEmpty(basicKey))
            {
                return null;
            }

            var prefix = GetOnBoardingPrefix(caCertificate);
            return includeDeviceId ? $"{prefix}-{basicKey}-{deviceInfo.DeviceId}" : $"{prefix}-{basicKey}";
        }

        public static string GetOnBoardingPrefix(string caCertificate)
        {
            // Example: a fingerprint "AB:CD:EF" becomes "abcdef", giving the prefix
            // "onboardingcookie-abcdef".
            var fingerprintWithColons = TrustCertificateLoginHandler.RetrieveCertificateInfo(caCertificate, CertificateInfoType.FingerprintSha256);
            var lowercaseFingerprintWithColons = fingerprintWithColons.ToLower();
            var lowercaseFingerprintWithoutColons = lowercaseFingerprintWithColons.Replace(":", "");
            const string OnBoardingCookieId = "onboardingcookie";
            return $"{OnBoardingCookieId}-{lowercaseFingerprintWithoutColons}";
        }
    }
}
