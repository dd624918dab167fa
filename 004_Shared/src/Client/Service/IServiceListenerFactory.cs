/*
 * Produces IServiceListener instances through its single factory method.
 */
namespace Shared.Client.Service
{
    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
