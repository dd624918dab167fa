using System;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The controller's claims token, a JWT. Its payload gives the user facts ("jti",
    /// "distinguishedName", "firstName", "lastName", "username") and its lifetime ("iat", "exp").
    /// </summary>
    public class ClaimsToken
    {
        /// <summary>
        /// Throws ArgumentException when the token cannot be read.
        /// </summary>
        public ClaimsToken(string token)
        {
            var payload = TokenParser.ParsePayload(token);

            Token = token;
            Info = new ClaimsTokenInfo(
                TokenParser.ReadString(payload, "jti"),
                TokenParser.ReadString(payload, "distinguishedName"),
                TokenParser.ReadString(payload, "firstName"),
                TokenParser.ReadString(payload, "lastName"),
                TokenParser.ReadString(payload, "username"));
            IssuedAt = TokenParser.ReadTime(payload, "iat");
            ExpiresAt = TokenParser.ReadTime(payload, "exp");
        }

        /// <summary>
        /// The token as received, sent back to the controller and the gateways.
        /// </summary>
        public string Token { get; }

        public ClaimsTokenInfo Info { get; }

        /// <summary>
        /// UTC issue time, or null when the token does not say.
        /// </summary>
        public DateTime? IssuedAt { get; }

        /// <summary>
        /// UTC expiry, or null when the token does not expire by time.
        /// </summary>
        public DateTime? ExpiresAt { get; }
    }
}
