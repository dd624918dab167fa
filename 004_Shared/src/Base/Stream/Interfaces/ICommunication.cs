/*
 * Byte-level connection contract for connecting, sending and reading raw data; the delegate hands
 * over an opened client.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public delegate void ConnectionOpenDelegate(ICommunication client);

    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);
        byte[] Read(int extraTimeout = 0);
        void Connect(string ipAddress = null);
    }
}
