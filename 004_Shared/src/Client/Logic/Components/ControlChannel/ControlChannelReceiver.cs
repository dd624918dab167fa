/*
 * Connects control channel notifications to the local remedy and token components for one named
 * owner. The constructor subscribes a handler to every remedy event and Dispose removes the same
 * handlers, so an instance must be disposed to stop receiving. Remedy actions go to the remedy
 * consumer, and token renewal, revocation and session removal all become UpdateTokenId calls on
 * the token provider.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Remedy.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using System;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelReceiver : IDisposable
    {
        /// <summary>
        /// Appears only in log lines, to tell which owner received an event.
        /// </summary>
        private readonly string _debugString;
        /// <summary>
        /// Kept so Dispose unsubscribes from the same source the constructor subscribed to.
        /// </summary>
        private readonly IControlChannelRemedyEvents _controlChannelRemedyEvents;
        private readonly IRemedyConsumer _remedyConsumer;
        private readonly ITokenProvider _tokenProvider;

        public ControlChannelReceiver(string debugString, IControlChannelRemedyEvents controlChannelRemedyEvents,
            IRemedyConsumer remedyConsumer, ITokenProvider tokenProvider)
        {
            _debugString = debugString;
            _controlChannelRemedyEvents = controlChannelRemedyEvents;
            _remedyConsumer = remedyConsumer;
            _tokenProvider = tokenProvider;
            AddControlChannelEvents(controlChannelRemedyEvents);
        }

        public void Dispose()
        {
            RemoveControlChannelEvents(_controlChannelRemedyEvents);
        }

        private void AddControlChannelEvents(IControlChannelRemedyEvents channelEvent)
        {
            channelEvent.OnDisplayMessage += HandleDisplayMessage;
            channelEvent.OnOtpAuth += HandleOtp;
            channelEvent.OnReason += HandleReason;
            channelEvent.OnEnterPassword += HandleEnterPassword;
            channelEvent.OnTokenRevocation += HandleTokenRevocation;
            channelEvent.OnTokenRenewal += HandleTokenRenewal;
            channelEvent.OnSessionRemoved += HandleSessionRemoved;
        }

        /// <summary>
        /// Removal works because the same instance method groups used in AddControlChannelEvents
        /// are passed again, and these compare equal as delegates.
        /// </summary>
        private void RemoveControlChannelEvents(IControlChannelRemedyEvents channelEvent)
        {
            channelEvent.OnDisplayMessage -= HandleDisplayMessage;
            channelEvent.OnOtpAuth -= HandleOtp;
            channelEvent.OnReason -= HandleReason;
            channelEvent.OnEnterPassword -= HandleEnterPassword;
            channelEvent.OnTokenRevocation -= HandleTokenRevocation;
            channelEvent.OnTokenRenewal -= HandleTokenRenewal;
            channelEvent.OnSessionRemoved -= HandleSessionRemoved;
        }

        private void HandleDisplayMessage(RemedyDisplayMessage displayMessage)
        {
            Log.Info($"Display Message remedy action is received by '{_debugString}'. {displayMessage}");
            _remedyConsumer.Consume(displayMessage);
        }

        private void HandleOtp(RemedyOtp otp)
        {
            Log.Info($"OTP remedy action is received by '{_debugString}'. {otp}");
            _remedyConsumer.Consume(otp);
        }

        private void HandleReason(RemedyReason reason)
        {
            Log.Info($"Reason remedy action is received by '{_debugString}'. {reason}");
            _remedyConsumer.Consume(reason);
        }
        private void HandleEnterPassword(RemedyEnterPassword enterPassword)
        {
            Log.Info($"Password remedy action is received by '{_debugString}'. {enterPassword}");
            _remedyConsumer.Consume(enterPassword);
        }

        /// <summary>
        /// Revocation and renewal are handled the same way: the token id and remaining time
        /// reported by the server are passed to the token provider.
        /// </summary>
        private void HandleTokenRevocation(TokenRevocation tokenRevocation)
        {
            Log.Info($"Token revocation for [{tokenRevocation.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
        }

        private void HandleTokenRenewal(TokenRenewal tokenRenewal)
        {
            Log.Info($"Token renewal for [{tokenRenewal.TokenId}] is received by '{_debugString}'. Will update the token.");
            _tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
        }

        /// <summary>
        /// The notification names no token, so the id of the provider's current claims token is
        /// used and its time left is set to 0; the removal reason is not used.
        /// </summary>
        private void HandleSessionRemoved(SessionRemoved reason)
        {
            var tokenId = _tokenProvider.ClaimsToken.Info.TokenId;
            Log.Info($"Session removed for [{tokenId}] is received by '{_debugString}'. Will update the token if not logging out.");
            _tokenProvider.UpdateTokenId(tokenId, 0);
        }
    }
}
