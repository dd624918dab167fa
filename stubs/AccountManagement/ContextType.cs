// Stands in for System.DirectoryServices.AccountManagement, which Mono does not ship.
namespace System.DirectoryServices.AccountManagement
{
    /// <summary>
    /// The kind of store a PrincipalContext binds to; only a domain is served here.
    /// </summary>
    public enum ContextType
    {
        Domain = 1
    }
}
