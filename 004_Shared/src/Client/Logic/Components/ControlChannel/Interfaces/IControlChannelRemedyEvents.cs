namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    /// <summary>
    /// The notices a gateway sends over its control channel: prompts for the user and token
    /// renewals, revocations and removed sessions.
    /// </summary>
    public interface IControlChannelRemedyEvents
    {
        event DisplayMessageDelegate OnDisplayMessage;
        event OtpAuthenticationDelegate OnOtpAuth;
        event RenewPasswordDelegate OnEnterPassword;
        event ReasonDelegate OnReason;
        event TokenRenewalDelegate OnTokenRenewal;
        event TokenRevocationDelegate OnTokenRevocation;
        event SessionRemovedDelegate OnSessionRemoved;
    }
}
