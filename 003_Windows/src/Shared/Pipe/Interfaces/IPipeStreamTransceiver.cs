/*
 * Source of an event raised with a PipeCommunication when a pipe stream opens.
 */
namespace Windows.Shared.Pipe.Interfaces
{
    public interface IPipeStreamTransceiver
    {
        event PipeStreamOpenDelegate OnPipeStreamOpen;
    }
}
