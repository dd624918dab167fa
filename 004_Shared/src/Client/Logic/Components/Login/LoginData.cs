/*
 * Holds the data that will be sent to the controller on the next login: the device info fixed at
 * construction, the target controller URL, a new certificate, onboarding OTP details, the identity
 * provider and pending consumables. FromUrlConfig copies only the identity provider name from a
 * URL configuration. Clear resets the per-login values but leaves DeviceInfo, SwitchingController,
 * IdentityProvider and Consumables as they are.
 */
using System.Collections.Generic;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Components.Remedy.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Contracts;

namespace Shared.Client.Logic.Components.Login
{
    //------------------------------------------------------------------------------------------
    //---- contains all the informations that will be sent to the controller on next login
    //------------------------------------------------------------------------------------------
    public class LoginData
    {
        /// <summary>
        /// Set once by the constructor and kept across Clear calls.
        /// </summary>
        public DeviceInfo DeviceInfo;
        public LoginData(DeviceInfo deviceInfo)
        {
            DeviceInfo = deviceInfo;
        }

        public ControllerUrl ControllerUrl { get; set; }

        public string NewCertificate { get; set; }

        public bool SwitchingController { get; set; }

        public IOtpSeed OnBoardingOtpSeed { get; set; }
        public string OnBoardingOtpMessage { get; set; }
        public string IdentityProviderName { get; set; }

        public IdentityProvider IdentityProvider { get; set; }

        public List<IConsumable> Consumables { get; set; }

        /// <summary>
        /// Takes only IdentityProviderName from the contract; every other property is left
        /// unchanged.
        /// </summary>
        public void FromUrlConfig(UrlConfigContract urlConfig)
        {
            IdentityProviderName = urlConfig.IdentityProviderName;
        }

        /// <summary>
        /// Resets exactly five properties to null; SwitchingController, IdentityProvider,
        /// Consumables and DeviceInfo keep their values.
        /// </summary>
        public void Clear()
        {
            ControllerUrl = null;
            NewCertificate = null;
            OnBoardingOtpSeed = null;
            OnBoardingOtpMessage = null;
            IdentityProviderName = null;
        }
    }
}
