namespace Shared.Service.Interfaces
{
    /// <summary>
    /// Called after every configuration change.
    /// </summary>
    public interface IServiceConfigHandler
    {
        void Reload();
    }
}
