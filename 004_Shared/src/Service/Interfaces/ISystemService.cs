using System;

namespace Shared.Service.Interfaces
{
    /// <summary>
    /// What the service host starts, and stops before disposing it.
    /// </summary>
    public interface ISystemService : IDisposable
    {
        void StartService(bool blocking = false);

        void Stopping();
    }
}
