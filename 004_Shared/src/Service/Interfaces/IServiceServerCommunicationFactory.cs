using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Builds a listening server, started at once unless start is false.
    /// </summary>
    public interface IServiceServerCommunicationFactory
    {
        ICommunicationServer Create(bool start = true);
    }
}
