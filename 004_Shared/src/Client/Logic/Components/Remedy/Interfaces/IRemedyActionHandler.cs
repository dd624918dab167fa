using System;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Remedy.Interfaces
{
    /// <summary>
    /// The controller calls behind the remedy prompts. A successful validation replaces the
    /// claims token; the identity provider passed in is the one the user is signed in with.
    /// </summary>
    public interface IRemedyActionHandler
    {
        /// <summary>
        /// Throws ErrorMessageException or RadiusReinitializeException when the code is refused.
        /// A token that arrives after canceled was set is discarded.
        /// </summary>
        void ValidateOtp(IdentityProvider identityProvider, OtpRequestInformation info, ref bool canceled);

        /// <summary>
        /// Returns false, with a null seed, when the seed could not be fetched.
        /// </summary>
        bool InitializeOtpSeed(IdentityProvider identityProvider, Guid providerId, out IOtpSeed otpSeed);

        /// <summary>
        /// Returns false with the message to show when the password, token or signature is refused.
        /// </summary>
        bool ValidateEnterPassword(EnterPasswordInfo info, out ErrorMessage errorMessage);

        /// <summary>
        /// Returns null when the controller has no provider with this id.
        /// </summary>
        IdentityProvider FetchIdentityProviderById(Guid id);
    }
}
