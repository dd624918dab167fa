using System;

namespace Shared.Client.Service
{
    /// <summary>
    /// Accepts the UI's connections once started.
    /// </summary>
    public interface IServiceListener : IDisposable
    {
        void Start();
    }
}
