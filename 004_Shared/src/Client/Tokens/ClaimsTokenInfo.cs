namespace Shared.Client.Tokens
{
    /// <summary>
    /// The user facts a claims token carries, as read from its payload.
    /// </summary>
    public class ClaimsTokenInfo
    {
        public ClaimsTokenInfo(string tokenId, string distinguishedName, string firstName, string lastName, string username)
        {
            TokenId = tokenId;
            DistinguishedName = distinguishedName;
            FirstName = firstName;
            LastName = lastName;
            Username = username;
        }

        /// <summary>
        /// The "jti" claim, which revocation and renewal notices refer to.
        /// </summary>
        public string TokenId { get; }

        /// <summary>
        /// Names the user's VPN certificate slot.
        /// </summary>
        public string DistinguishedName { get; }

        public string FirstName { get; }
        public string LastName { get; }
        public string Username { get; }

        public override string ToString()
        {
            return $"TokenId: {TokenId}, DistinguishedName: {DistinguishedName}, Username: {Username}";
        }
    }
}
