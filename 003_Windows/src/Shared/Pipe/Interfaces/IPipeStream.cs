/*
 * Disposable pipe stream contract: byte-range reads and writes, plus an Impersonate call that
 * takes an ImpersonateScope callback.
 */
using System;

namespace Windows.Shared.Pipe.Interfaces
{
    public interface IPipeStream : IDisposable
    {
        void Impersonate(ImpersonateScope scope);
        void Write(byte[] data, int offset, int length);
        int Read(byte[] buffer, int offset, int length);
    }
}
