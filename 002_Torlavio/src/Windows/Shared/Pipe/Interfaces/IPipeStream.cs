/*
 * Abstracts a connected pipe as byte reads and writes, plus running a parameterless callback under
 * the connected client's identity.
 */
using System;
using System.Security.Principal;

namespace Windows.Shared.Pipe.Interfaces
{
    public delegate void ImpersonateScope();

    public interface IPipeStream : IDisposable
    {
        void Write(byte[] data, int offset, int length);
        int Read(byte[] buffer, int offset, int length);
        void Impersonate(ImpersonateScope scope);
    }
}
