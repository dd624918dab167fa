/*
 * Carries one enter-password submission for validation. Each factory fills exactly one of
 * Password, SamlToken or SignedData next to the remedy properties, leaving the other two null, so
 * the set field shows which method was used.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.Remedy.Types
{
    public class EnterPasswordInfo
    {
        /// <summary>
        /// remedy infos
        /// </summary>
        public RemedyProperties RemedyProperties { get; set; }

        public string Password { get; set; }

        public string SamlToken { get; set; }

        public SignedData SignedData { get; set; }

        public static EnterPasswordInfo Credentials(
            RemedyProperties remedyProperties,
            string password)
        {
            return new EnterPasswordInfo()
            {
                Password = password,
                RemedyProperties = remedyProperties
            };
        }

        public static EnterPasswordInfo Saml(
            RemedyProperties remedyProperties,
            string samlToken)
        {
            return new EnterPasswordInfo()
            {
                SamlToken = samlToken,
                RemedyProperties = remedyProperties
            };
        }

        public static EnterPasswordInfo Certificate(
            RemedyProperties remedyProperties,
            SignedData signedData)
        {
            return new EnterPasswordInfo()
            {
                SignedData = signedData,
                RemedyProperties = remedyProperties,
            };
        }

        /// <summary>
        /// Prints only the remedy properties, so the password, token and signed data stay out of
        /// the text.
        /// </summary>
        public override string ToString()
        {
            return $"[ClaimSuffix: '{RemedyProperties}']";
        }
    }
}
