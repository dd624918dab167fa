/*
 * Parameterless void callback type, passed to IPipeStream.Impersonate.
 */
namespace Windows.Shared.Pipe.Interfaces
{
    public delegate void ImpersonateScope();
}
