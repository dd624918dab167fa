namespace Shared.Client.Tokens
{
    /// <summary>
    /// A user name and password for a credentials identity provider.
    /// </summary>
    public class Credentials
    {
        public Credentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public string Username { get; }
        public string Password { get; }
    }
}
