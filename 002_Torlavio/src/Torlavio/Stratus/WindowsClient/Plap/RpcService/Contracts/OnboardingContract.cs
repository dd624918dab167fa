/*
 * Data contract carrying one onboarding secret under the key "onboardingSecret".
 */
using System.Runtime.Serialization;

namespace Torlavio.Stratus.WindowsClient.Plap.RpcService.Contracts
{
    [DataContract]
    public class OnboardingContract
    {
        [DataMember(Name = "onboardingSecret")]
        public string OnboardingSecret { get; set; }
    }
}
