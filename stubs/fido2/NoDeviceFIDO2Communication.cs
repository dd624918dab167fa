// STAND-IN for the FIDO2 authenticator device (a USB or NFC security key): this machine has
// none the client can reach, so every operation ends as "no device found".
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.FIDO2
{
    /// <summary>
    /// The FIDO2 communication used when no authenticator is present. Every call completes at
    /// once with DEVICE_NOT_FOUND and no result, which the login handlers treat as a final
    /// failure (not a retry, a wrong key or a PIN request).
    /// </summary>
    public class NoDeviceFIDO2Communication : IFIDO2Communication
    {
        public Task<FIDO2Result> Register(string challenge)
        {
            return Task.FromResult(NoDevice("registration"));
        }

        public Task<FIDO2Result> Authenticate(string challenge)
        {
            return Task.FromResult(NoDevice("authentication"));
        }

        private static FIDO2Result NoDevice(string operation)
        {
            Log.Debug($"No FIDO2 authenticator present for {operation}.");
            return new FIDO2Result
            {
                Result = null,
                ErrorCode = new FIDO2Error { error_code = FIDO2ErrorCode.DEVICE_NOT_FOUND }
            };
        }
    }
}
