using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Sign-in with one identity provider (R4, R7): the proof that fits the provider's kind
    /// (username and password, signedData, or samlResponse); the others stay null.
    /// </summary>
    [DataContract]
    public class AuthenticationRequestContract
    {
        [DataMember(Name = "providerName")]
        public string ProviderName { get; set; }

        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        /// <summary>
        /// The device's on-boarding cookie for this provider, or null.
        /// </summary>
        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        /// <summary>
        /// The current claims token, or null.
        /// </summary>
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "signedData")]
        public SignedData SignedData { get; set; }

        [DataMember(Name = "samlResponse")]
        public string SamlResponse { get; set; }
    }
}
