/*
 * Data contract for the login status reply; the DataMember names fix the JSON keys, and the
 * onboarding fields are set only when PlapLoginHandler reports a pending onboarding prompt.
 */
using System.Runtime.Serialization;

namespace Torlavio.Stratus.WindowsClient.Plap.RpcService.Contracts
{
    [DataContract]
    public class LoginContract
    {
        /// <summary>
        /// Holds a LoginState name such as "Waiting".
        /// </summary>
        [DataMember(Name = "status")]
        public string Status { get; set; }

        [DataMember(Name = "waitingMessage")]
        public string WaitingMessage { get; set; }

        [DataMember(Name = "error")]
        public string Error { get; set; }

        [DataMember(Name = "onboardingSecret")]
        public string OnboardingSecret { get; set; }

        [DataMember(Name = "onboardingImage")]
        public string OnboardingImage { get; set; }

        [DataMember(Name = "onboardingMessage")]
        public string OnboardingMessage { get; set; }
    }
}
