/*
 * Keeps a port, a quit flag and an action center, and passes them to a new TcpServiceListener each
 * time a listener is requested. Every listener built by one factory therefore shares the same
 * settings.
 */
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Service
{
    /// <summary>
    /// Listens for a properly connected local service to connect
    /// </summary>
    public class LocalServiceListenerFactory : IServiceListenerFactory
    {
        private readonly int _servicePort;
        private readonly bool _quitOnConnectionLost;
        private readonly ActionCenter _actionCenter;

        public LocalServiceListenerFactory(int servicePort, bool quitOnConnectionLost, ActionCenter actionCenter)
        {
            _servicePort = servicePort;
            _quitOnConnectionLost = quitOnConnectionLost;
            _actionCenter = actionCenter;
        }

        /// <summary>
        /// Returns a new listener on each call. Its constructor does not start it, so the caller
        /// must call Start.
        /// </summary>
        public IServiceListener CreateServiceListener()
        {
            return new TcpServiceListener(_actionCenter, _servicePort, _quitOnConnectionLost);
        }
    }
}
