/*
 * Declares a disposable listener started with Start, and its factory.
 */
using System;

namespace Shared.Client.Service
{
    public interface IServiceListener : IDisposable
    {
        void Start();
    }

    public interface IServiceListenerFactory
    {
        IServiceListener CreateServiceListener();
    }
}
