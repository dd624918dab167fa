using System;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces
{
    public delegate void ControlChannelClosedDelegate(DisconnectReason reason);
    /// <summary>
    /// Gateway tunnel status values, including the reasons the tunnel could not be established.
    /// </summary>
    public enum GatewayStatus
    {
        TunnelUp,
        NoEntitlementToken,
        TokenInvalid,
        NoSession,
        NoVpndSubsciption,
        ServerError
    }
    public enum Connection { Disconnected,Connected}

    /// <summary>
    /// Reason given to ControlChannelClosedDelegate.
    /// </summary>
    public enum DisconnectReason
    {
        General,
        ApiIncompatible,
        InternalServerError
    }

    public delegate void DisplayMessageDelegate(RemedyDisplayMessage remedyDisplayMessage);

    /// <summary>
    /// Message kinds on the control channel; Unknown is used for unrecognized messages.
    /// </summary>
    public enum ControlChannelType
    {
        DisplayMessage,
        Otp,
        OtpWithError,
        OtpWithSeed,
        Reason,
        RenewPassword,
        Renewal,
        Revocation,
        SessionRemoved,
        Unknown
    }

    public interface IControlChannelAction {
        ControlChannelType Type { get; }
    }

    /// <summary>
    /// The client end of one gateway's control channel. Login and token updates return at once;
    /// the handler collects the gateway's answer.
    /// </summary>
    public interface IControlChannelClient : IControlChannelEvents, IControlChannelRemedyEvents, IDisposable
    {
        Connection Connection { get; }

        /// <summary>
        /// The claims token must not be null; the other tokens may be.
        /// </summary>
        IControlChannelRequestHandler<bool> BeginLogin(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken);

        /// <summary>
        /// Any token may be null; it is then left out of the update.
        /// </summary>
        IControlChannelRequestHandler<bool> BeginUpdateTokens(ClaimsToken claimsToken, UntrustedClaimsToken untrustedClaimsToken,
            EntitlementToken entitlementToken);
    }
}
