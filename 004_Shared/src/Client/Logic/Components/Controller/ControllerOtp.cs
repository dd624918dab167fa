/*
 * Chooses the user-facing message after a failed OTP request.
 */
using Shared.Client.Resources;
using Shared.Http;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Controller
{
    public static class ControllerOtp
    {
        public static string GetOtpErrorMessage(bool isPush, bool isFIDO2, bool isGlobal)
        {
            string message = DisplayMessages.InvalidOtp;
            // Errors that are not input errors give InternalError; input errors give
            // AdditionalAuthenticationFailed for push or FIDO2 seeds and InvalidOtp otherwise.
            if (!isGlobal)
            {
                message = DisplayMessages.InternalError;
            }
            else if (isPush || isFIDO2)
            {
                message = DisplayMessages.AdditionalAuthenticationFailed;
            }
            return message;
        }
    }
}
