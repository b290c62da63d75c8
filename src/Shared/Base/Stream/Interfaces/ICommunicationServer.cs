/*
 * Defines a disposable server that, once started, hands each connection it reports to
 * OnConnectionOpen subscribers as an ICommunication.
 */
using System;

namespace Shared.Base.Stream.Interfaces
{
    public delegate void ConnectionOpenDelegate(ICommunication client);
    
    public interface ICommunicationServer : IDisposable
    {
        event ConnectionOpenDelegate OnConnectionOpen;

        void Start();
    }
}
