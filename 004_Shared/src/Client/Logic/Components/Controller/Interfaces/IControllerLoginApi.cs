using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller.Interfaces
{
    /// <summary>
    /// The sign-in steps the login handlers drive (implemented by ControllerLoginApi).
    /// </summary>
    public interface IControllerLoginApi
    {
        /// <summary>
        /// Sets the controller and trusts its CA; newCertificate is a CA fetched just now, or null.
        /// </summary>
        void SetNewController(ControllerUrl controllerUrl, out string newCertificate);

        void Login(LoginData loginData, AuthenticationDisplayMessages displayMessages);

        void RetrieveEntitlementToken(LoginData loginData);

        void ValidateOnBoardingOtp(IOtpSeed seed, string otp, ref bool canceled);

        IOtpSeed InitializeOnBoardingOtpSeed();

        List<IdentityProvider> GetProviders();

        /// <summary>
        /// Null when the controller has no provider of that name.
        /// </summary>
        IdentityProvider FetchIdentityProviderByName(string name);

        void StoreClientCertificate();
    }
}
