// Stands in for the CredentialManagement package (Windows Credential Manager).
namespace CredentialManagement
{
    /// <summary>
    /// Kind of a credential; the values are those of the Windows Credential Manager.
    /// </summary>
    public enum CredentialType
    {
        Generic = 1
    }
}
