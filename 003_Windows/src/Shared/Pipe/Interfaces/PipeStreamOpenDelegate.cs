/*
 * Handler type for IPipeStreamTransceiver.OnPipeStreamOpen, which receives the opened
 * PipeCommunication.
 */
namespace Windows.Shared.Pipe.Interfaces
{
    public delegate void PipeStreamOpenDelegate(PipeCommunication pipeStream);
}
