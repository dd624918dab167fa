/*
 * Handler contract with one callback per control channel message: display, OTP, password and
 * reason remedies, token renewal and revocation, and session removal.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public interface IControlChannelHandler
    {
        void DisplayMessage(RemedyDisplayMessage remedyDisplayMessage);
        void OtpAuthentication(RemedyOtp remedyOtp);
        void RenewPassword(RemedyEnterPassword enterPassword);
        void Reason(RemedyReason remedyReason);
        void TokenRenewal(TokenRenewal tokenRenewal);
        void TokenRevocation(TokenRevocation tokenRevocation);
        void SessionRemoved(SessionRemoved reason);
    }

    /// <summary>
    /// A pending request whose typed result can be waited for, checked for collection and then
    /// fetched.
    /// </summary>
    public interface IControlChannelRequestHandler<out T>
    {
        T GetResult();
        bool ResultCollected();
        void WaitForResult();
    }
}
