/*
 * Receives server-side control channel calls through the JSON-RPC service interface and turns each
 * into a typed event. Every handler logs the call, builds a remedy or token object from the raw
 * arguments and raises the matching event if it has subscribers. Other components, such as the
 * control channel client, queue and receiver, subscribe through IControlChannelRemedyEvents.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Remedy.Types;
using Shared.Communication.JsonRpc.Interfaces;
using Shared.Debug;
using System;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelClientRpcService : IJsonRpcService, IControlChannelRemedyEvents
    {
        public event DisplayMessageDelegate OnDisplayMessage;
        public event OtpAuthenticationDelegate OnOtpAuth;
        public event RenewPasswordDelegate OnEnterPassword;
        public event ReasonDelegate OnReason;
        public event TokenRenewalDelegate OnTokenRenewal;
        public event TokenRevocationDelegate OnTokenRevocation;
        public event SessionRemovedDelegate OnSessionRemoved;

        public void on_display_message(string message, string actionIdentifier)
        {
            Log.Debug($"Display Message '{message}'");
            OnDisplayMessage?.Invoke(new RemedyDisplayMessage(message, actionIdentifier));
        }

        public void on_otp_authentication(string message, string claimSuffix, string providerId, string actionIdentifier)
        {
            Log.Debug($"On Otp '{providerId}'");
            // new Guid(providerId) throws on null or on a string that is not a GUID, and the
            // exception happens before any subscriber runs.
            OnOtpAuth?.Invoke(new RemedyOtp(message, new RemedyProperties(claimSuffix, new Guid(providerId)), actionIdentifier));

        }

        public void on_password_authentication(string message, string claimSuffix, string providerId, string actionIdentifier)
        {
            Log.Debug($"On EnterPassword '{message}'");
            // Unlike the OTP handler, providerId is passed on as the raw string here and is not
            // parsed into a Guid.
            OnEnterPassword?.Invoke(new RemedyEnterPassword(message, new RemedyProperties(claimSuffix, providerId), actionIdentifier));
        }

        public void on_reason(string message, string claimSuffix, string actionIdentifier)
        {
            Log.Debug($"On Reason '{message}'");
            // Reason remedies carry no provider, so Guid.Empty fills that field.
            OnReason?.Invoke(new RemedyReason(message, new RemedyProperties(claimSuffix, Guid.Empty), actionIdentifier));
        }

        public void on_token_renewal_notification(string id, long timeLeft)
        {
            Log.Debug($"On Token renewal notification '{id}'");
            // The long is narrowed to int; in an unchecked context a value beyond int range wraps
            // and does not throw.
            OnTokenRenewal?.Invoke(new TokenRenewal(id, (int)timeLeft));
        }

        public void on_token_revocation(string id, string reason, long timeLeft)
        {
            Log.Debug($"On Token revocation notification '{id}'");
            OnTokenRevocation?.Invoke(new TokenRevocation(id, reason, (int)timeLeft));
        }

        public void on_session_removed(string reason)
        {
            Log.Debug($"On Session removed notification '{reason}'");
            OnSessionRemoved?.Invoke(new SessionRemoved(reason));
        }

        /// <summary>
        /// Errors are only logged; no event is raised, so subscribers never see them.
        /// </summary>
        public void on_error(long code, string message)
        {
            Log.Error($"Returned generic error with code '{code}' and message '{message}'");
        }

    }

}
