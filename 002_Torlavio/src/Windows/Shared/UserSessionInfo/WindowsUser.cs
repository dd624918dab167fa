/*
 * Holds a session user's name and domain and formats them as domain, backslash, name, so DOMAIN
 * and Name give DOMAIN\Name.
 */
namespace Windows.Shared.UserSessionInfo
{
    /// <summary>
    /// The user of a Windows session, written "DOMAIN\Name".
    /// </summary>
    public class WindowsUser
    {
        public WindowsUser(string name, string domain)
        {
            Name = name;
            Domain = domain;
        }

        public string Name { get; }
        public string Domain { get; }

        public string CreateUserString()
        {
            return CreateUserString(Name, Domain);
        }

        public static string CreateUserString(string username, string domain)
        {
            // A null domain gives a leading backslash, as in \Name.
            return $@"{domain}\{username}";
        }
    }
}
