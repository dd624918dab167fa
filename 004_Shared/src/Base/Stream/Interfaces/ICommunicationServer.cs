/*
 * Server contract whose Start call begins service; opened connections arrive through
 * OnConnectionOpen.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;

        void Start();
    }
}
