// Stands in for the CredentialManagement package (Windows Credential Manager).
namespace CredentialManagement
{
    /// <summary>
    /// How long a credential lives; the value is that of the Windows Credential Manager.
    /// </summary>
    public enum PersistanceType
    {
        LocalComputer = 2
    }
}
