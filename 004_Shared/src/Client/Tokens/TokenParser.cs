using System;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Shared.Utility.Json;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Reads and writes tokens in the JWT form: three base64url parts (header, JSON payload,
    /// signature) joined by dots. The signature is checked by the controller and the gateways,
    /// never here.
    /// </summary>
    public static class TokenParser
    {
        private const string UnsignedHeader = "{\"alg\":\"none\",\"typ\":\"JWT\"}";
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// The device claims as an unsigned JWT (alg "none") whose payload is the claims
        /// dictionary, as sent to the controller and the gateways.
        /// </summary>
        public static string CreateUntrustedClaimsToken(UntrustedClaimsToken untrustedClaimsToken)
        {
            var payload = Serializer.ToJson(untrustedClaimsToken.Plain);
            return Base64UrlEncode(UnsignedHeader) + "." + Base64UrlEncode(payload) + ".";
        }

        /// <summary>
        /// The JSON payload of a JWT. Throws ArgumentException when the token is not a JWT or its
        /// payload is not a JSON object.
        /// </summary>
        internal static JObject ParsePayload(string token)
        {
            if (string.IsNullOrEmpty(token))
            {
                throw new ArgumentException("The token is empty.");
            }

            var parts = token.Split('.');
            if (parts.Length != 3)
            {
                throw new ArgumentException("The token is not a JWT.");
            }

            try
            {
                return JObject.Parse(Base64UrlDecode(parts[1]));
            }
            catch (Exception e) when (e is FormatException || e is JsonException)
            {
                throw new ArgumentException("The token payload could not be read. " + e.Message, e);
            }
        }

        /// <summary>
        /// A text claim, or null when the claim is missing.
        /// </summary>
        internal static string ReadString(JObject payload, string claim)
        {
            var value = payload[claim];
            return value == null || value.Type == JTokenType.Null ? null : (string)value;
        }

        /// <summary>
        /// A NumericDate claim (seconds since 1970, UTC) such as "exp" or "iat", or null when the
        /// claim is missing. Throws ArgumentException when it is not a number.
        /// </summary>
        internal static DateTime? ReadTime(JObject payload, string claim)
        {
            var value = payload[claim];
            if (value == null || value.Type == JTokenType.Null)
            {
                return null;
            }

            if (value.Type != JTokenType.Integer && value.Type != JTokenType.Float)
            {
                throw new ArgumentException($"The token claim '{claim}' is not a time.");
            }

            return UnixEpoch.AddSeconds(value.Value<double>());
        }

        private static string Base64UrlEncode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string Base64UrlDecode(string part)
        {
            var base64 = part.Replace('-', '+').Replace('_', '/');
            // Padding is left out in JWTs; base64 needs the length to be a multiple of four.
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }
    }
}
