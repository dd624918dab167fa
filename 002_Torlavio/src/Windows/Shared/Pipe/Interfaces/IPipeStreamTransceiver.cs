/*
 * Disposable source that raises an event carrying each newly opened PipeCommunication.
 */
using System;

namespace Windows.Shared.Pipe.Interfaces
{
    public delegate void PipeStreamOpenDelegate(PipeCommunication octetCommunication);

    public interface IPipeStreamTransceiver : IDisposable
    {
        event PipeStreamOpenDelegate OnPipeStreamOpen;
    }
}
