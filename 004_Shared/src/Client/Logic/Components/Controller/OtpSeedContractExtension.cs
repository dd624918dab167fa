/*
 * Turns the controller's OTP initialization response into the client's seed object. It switches on
 * the response's Type string, passes each seed kind the response fields it needs, and logs which
 * kind arrived.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Controller
{
    internal static class OtpSeedContractExtension
    {
        internal static IOtpSeed ToSeed(this OtpInitializationResponseContract otpInitializationResponseContract)
        {
            // Matching is exact and case-sensitive, and any other value, including null, falls to
            // the default branch.
            switch (otpInitializationResponseContract.Type)
            {
                case "Secret":
                    {
                        Log.Info("New OTP Secret is received.");
                        return new SecretOtp(otpInitializationResponseContract.Secret, otpInitializationResponseContract.Barcode,
                            otpInitializationResponseContract.OtpAuthUrl);
                    }
                case "RadiusChallenge":
                    {
                        Log.Info("Radius Challenge received. Message: " + otpInitializationResponseContract.ResponseMessage);
                        return new RadiusChallenge(otpInitializationResponseContract.ResponseMessage, otpInitializationResponseContract.State,
                            otpInitializationResponseContract.Timeout);
                    }
                case "Push":
                    {
                        Log.Info("Push OTP received.");
                        return new PushOtp(otpInitializationResponseContract.SendPassword, otpInitializationResponseContract.Timeout);
                    }
                case "Fido2":
                    {
                        Log.Info("FIDO2 OTP received.");
                        return new FIDO2Otp(otpInitializationResponseContract.Challenge, otpInitializationResponseContract.IsRegistrationFlow);
                    }
                // Known seedless types and unknown types both yield NoSeed, so callers get an
                // object from every branch and an unrecognized type is not treated as an error.
                default:
                    {
                        //Possibly NoOtp or NoSeed, we're returning no seed here since it is uknown to the client.
                        Log.Info("OTP seed is already initialized for this user.");
                        return new NoSeed();
                    }
            }
        }
    }
}
