using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Base.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// Holds the session's claims token and entitlement tokens. The validity it reports is the
    /// stored value, made worse by the tokens' lifetimes and by the gateways' renewal and
    /// revocation notices: a token past its expiry or its revocation time is always Expired.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        /// <summary>
        /// A token is reported Expiring once this share of the lifetime it had left on arrival
        /// remains, so that it is renewed before it runs out.
        /// </summary>
        private const double RenewalShareOfLifetime = 0.2;

        private readonly object _lock = new object();

        /// <summary>
        /// When each noticed token stops being usable, by token id, in seconds of the monotonic
        /// clock.
        /// </summary>
        private readonly Dictionary<string, double> _revocationTimes = new Dictionary<string, double>();

        private ClaimsToken _claimsToken;
        private double _claimsTokenReceivedAt;
        private DateTime _claimsTokenReceivedUtc;
        private TokenValidity _claimsTokenValidity = TokenValidity.Valid;

        private AuthorizationData _authorizationData;
        private double _authorizationDataReceivedAt;
        private DateTime _authorizationDataReceivedUtc;
        private TokenValidity _entitlementTokensValidity = TokenValidity.Valid;

        /// <inheritdoc />
        public event ClaimsTokenUpdated OnClaimsTokenUpdated;

        /// <inheritdoc />
        public event EntitlementTokensUpdated OnEntitlementTokensUpdated;

        /// <inheritdoc />
        public ClaimsToken ClaimsToken
        {
            get
            {
                lock (_lock)
                {
                    return _claimsToken;
                }
            }
            set
            {
                lock (_lock)
                {
                    // Notices about the replaced token, or about an earlier token with the same
                    // id, do not carry over to the new one.
                    ForgetRevocationTime(_claimsToken?.Info.TokenId);
                    ForgetRevocationTime(value?.Info.TokenId);

                    _claimsToken = value;
                    _claimsTokenReceivedAt = MonotonicNow();
                    _claimsTokenReceivedUtc = DateTime.UtcNow;
                    _claimsTokenValidity = TokenValidity.Valid;
                }

                // Raised after the reset, so listeners that check the validity see the new token's.
                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        /// <inheritdoc />
        public AuthorizationData AuthorizationData
        {
            get
            {
                lock (_lock)
                {
                    return _authorizationData;
                }
            }
            set
            {
                lock (_lock)
                {
                    foreach (var token in EntitlementTokensOf(_authorizationData).Concat(EntitlementTokensOf(value)))
                    {
                        ForgetRevocationTime(token.TokenId);
                    }

                    _authorizationData = value;
                    _authorizationDataReceivedAt = MonotonicNow();
                    _authorizationDataReceivedUtc = DateTime.UtcNow;
                    _entitlementTokensValidity = TokenValidity.Valid;
                }

                // Raised after the reset: gateways ignore new entitlement tokens while the
                // validity reads Expired.
                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }

        /// <inheritdoc />
        public TokenValidity ClaimsTokenValidity
        {
            get
            {
                lock (_lock)
                {
                    return Combine(_claimsTokenValidity, ClaimsTokenLifetimeValidity());
                }
            }
            set
            {
                lock (_lock)
                {
                    _claimsTokenValidity = value;
                }
            }
        }

        /// <inheritdoc />
        public TokenValidity EntitlementTokensValidity
        {
            get
            {
                lock (_lock)
                {
                    return Combine(_entitlementTokensValidity, EntitlementTokensLifetimeValidity());
                }
            }
            set
            {
                lock (_lock)
                {
                    _entitlementTokensValidity = value;
                }
            }
        }

        /// <inheritdoc />
        public EntitlementToken GetEntitlementToken(string siteName)
        {
            lock (_lock)
            {
                return EntitlementTokensOf(_authorizationData).FirstOrDefault(token => token.SiteInfo.Name == siteName);
            }
        }

        /// <inheritdoc />
        public int GetRevocationTime(string tokenId)
        {
            lock (_lock)
            {
                double? secondsLeft;
                if (tokenId != null && tokenId == _claimsToken?.Info.TokenId)
                {
                    secondsLeft = SecondsLeft(_claimsToken.IssuedAt, _claimsToken.ExpiresAt, tokenId,
                        _claimsTokenReceivedAt, _claimsTokenReceivedUtc, out _);
                }
                else
                {
                    var entitlementToken = FindEntitlementToken(tokenId);
                    if (entitlementToken == null)
                    {
                        return 0;
                    }

                    secondsLeft = SecondsLeft(entitlementToken.IssuedAt, entitlementToken.ExpiresAt, tokenId,
                        _authorizationDataReceivedAt, _authorizationDataReceivedUtc, out _);
                }

                // A token without expiry and without a notice has no end.
                if (!secondsLeft.HasValue)
                {
                    return int.MaxValue;
                }

                return (int)Math.Max(0, Math.Min(int.MaxValue, Math.Ceiling(secondsLeft.Value)));
            }
        }

        /// <inheritdoc />
        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            lock (_lock)
            {
                if (tokenId == null || (tokenId != _claimsToken?.Info.TokenId && FindEntitlementToken(tokenId) == null))
                {
                    Log.Info($"Notice for token [{tokenId}] ignored, it is not a current token.");
                    return;
                }

                var revocationTime = MonotonicNow() + Math.Max(0, timeLeft);
                // Of several notices for one token the earliest time counts.
                if (_revocationTimes.TryGetValue(tokenId, out var known) && known <= revocationTime)
                {
                    return;
                }

                _revocationTimes[tokenId] = revocationTime;
                Log.Info($"Token [{tokenId}] stops being usable in {Math.Max(0, timeLeft)} seconds.");
            }
        }

        /// <inheritdoc />
        public void CleanUp()
        {
            ClaimsToken = null;
            AuthorizationData = null;

            lock (_lock)
            {
                _revocationTimes.Clear();
            }
        }

        /// <summary>
        /// A lifetime verdict of Expired always wins; otherwise a stored Valid gives way to the
        /// lifetime verdict, and any other stored value stands.
        /// </summary>
        private static TokenValidity Combine(TokenValidity stored, TokenValidity byLifetime)
        {
            if (byLifetime == TokenValidity.Expired)
            {
                return TokenValidity.Expired;
            }

            return stored == TokenValidity.Valid ? byLifetime : stored;
        }

        private TokenValidity ClaimsTokenLifetimeValidity()
        {
            if (_claimsToken == null)
            {
                return TokenValidity.Valid;
            }

            return LifetimeValidity(_claimsToken.IssuedAt, _claimsToken.ExpiresAt, _claimsToken.Info.TokenId,
                _claimsTokenReceivedAt, _claimsTokenReceivedUtc);
        }

        /// <summary>
        /// The worst verdict over all entitlement tokens.
        /// </summary>
        private TokenValidity EntitlementTokensLifetimeValidity()
        {
            var validity = TokenValidity.Valid;
            foreach (var token in EntitlementTokensOf(_authorizationData))
            {
                var tokenValidity = LifetimeValidity(token.IssuedAt, token.ExpiresAt, token.TokenId,
                    _authorizationDataReceivedAt, _authorizationDataReceivedUtc);
                if (tokenValidity == TokenValidity.Expired)
                {
                    return TokenValidity.Expired;
                }

                if (tokenValidity == TokenValidity.Expiring)
                {
                    validity = TokenValidity.Expiring;
                }
            }

            return validity;
        }

        /// <summary>
        /// Expired once no time is left; Expiring once a notice has come or the renewal share of
        /// the lifetime is reached; otherwise Valid.
        /// </summary>
        private TokenValidity LifetimeValidity(DateTime? issuedAt, DateTime? expiresAt, string tokenId, double receivedAt, DateTime receivedUtc)
        {
            var secondsLeft = SecondsLeft(issuedAt, expiresAt, tokenId, receivedAt, receivedUtc, out var lifetimeOnArrival);
            if (!secondsLeft.HasValue)
            {
                return TokenValidity.Valid;
            }

            if (secondsLeft.Value <= 0)
            {
                return TokenValidity.Expired;
            }

            if (tokenId != null && _revocationTimes.ContainsKey(tokenId))
            {
                return TokenValidity.Expiring;
            }

            return lifetimeOnArrival.HasValue && secondsLeft.Value <= lifetimeOnArrival.Value * RenewalShareOfLifetime
                ? TokenValidity.Expiring
                : TokenValidity.Valid;
        }

        /// <summary>
        /// Seconds until the token stops being usable, or null when it has no end. The expiry is
        /// counted both by the wall clock (which also runs while the machine sleeps) and from the
        /// arrival by the monotonic clock with the token's stated lifetime (which a wrong wall
        /// clock does not fool); the earlier end counts, and so does an earlier notice.
        /// lifetimeOnArrival is the time the token had left when it arrived.
        /// </summary>
        private double? SecondsLeft(DateTime? issuedAt, DateTime? expiresAt, string tokenId, double receivedAt, DateTime receivedUtc,
            out double? lifetimeOnArrival)
        {
            double? secondsLeft = null;
            lifetimeOnArrival = null;

            if (expiresAt.HasValue)
            {
                var statedLifetime = (expiresAt.Value - (issuedAt ?? receivedUtc)).TotalSeconds;
                lifetimeOnArrival = Math.Min(statedLifetime, (expiresAt.Value - receivedUtc).TotalSeconds);

                var byArrival = receivedAt + statedLifetime - MonotonicNow();
                var byWallClock = (expiresAt.Value - DateTime.UtcNow).TotalSeconds;
                secondsLeft = Math.Min(byArrival, byWallClock);
            }

            if (tokenId != null && _revocationTimes.TryGetValue(tokenId, out var revocationTime))
            {
                var byNotice = revocationTime - MonotonicNow();
                secondsLeft = secondsLeft.HasValue ? Math.Min(secondsLeft.Value, byNotice) : byNotice;
            }

            return secondsLeft;
        }

        private EntitlementToken FindEntitlementToken(string tokenId)
        {
            return tokenId == null ? null : EntitlementTokensOf(_authorizationData).FirstOrDefault(token => token.TokenId == tokenId);
        }

        private void ForgetRevocationTime(string tokenId)
        {
            if (tokenId != null)
            {
                _revocationTimes.Remove(tokenId);
            }
        }

        private static IEnumerable<EntitlementToken> EntitlementTokensOf(AuthorizationData authorizationData)
        {
            return authorizationData?.Tokens ?? Enumerable.Empty<EntitlementToken>();
        }

        private static double MonotonicNow()
        {
            return Time.GetTimeInSecondsSinceStart().Seconds;
        }
    }
}
