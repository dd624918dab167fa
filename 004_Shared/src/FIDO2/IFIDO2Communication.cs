using System.Threading.Tasks;

namespace Shared.FIDO2
{
    /// <summary>
    /// Talks to a FIDO2 security key. Both calls take the challenge from the Controller and
    /// complete with the key's answer, to be sent back as the one-time code, or with an error.
    /// </summary>
    public interface IFIDO2Communication
    {
        Task<FIDO2Result> Register(string challenge);
        Task<FIDO2Result> Authenticate(string challenge);
    }
}
