/*
 * Defines a disposable byte channel that connects to an optional address, sends raw bytes and
 * reads them back.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public interface ICommunication : IDisposable
    {
        void Send(byte[] data);
        byte[] Read(int extraTimeout = 0);
        void Connect(string ipAddress = null);
    }
}
