using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The controller's OTP seed (R7, R11). Type is "Secret", "RadiusChallenge", "Push" or
    /// "Fido2"; any other value means the user is already seeded.
    /// </summary>
    [DataContract]
    public class OtpInitializationResponseContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }

        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [DataMember(Name = "responseMessage")]
        public string ResponseMessage { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }

        [DataMember(Name = "sendPassword")]
        public bool SendPassword { get; set; }

        [DataMember(Name = "challenge")]
        public string Challenge { get; set; }

        [DataMember(Name = "isRegistrationFlow")]
        public bool IsRegistrationFlow { get; set; }
    }
}
