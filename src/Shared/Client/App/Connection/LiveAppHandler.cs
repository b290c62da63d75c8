/*
 * Accepts incoming UI connections, wraps each one in an EmpowerLiveApp and tracks it in a locked
 * list until it disconnects. At most one connection at a time is marked main: the first one that
 * arrives while the slot is free, unless limited RPC is on, in which case none is. A background
 * thread per connection waits for the disconnect and removes the app. When the main connection
 * leaves, that thread frees the slot and may shut the service down.
 */
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Utility.Thread;
using System;
using System.Collections.Generic;
using Shared.Base.Stream.Interfaces;

namespace Shared.Client.App.Connection
{
    public class LiveAppHandler
    {
        private readonly bool _quitOnConnectionLost;
        private readonly bool _useLimitedRpc;
        /// <summary>
        /// True while no live connection holds the main role; it is read and written only under the
        /// _connections lock.
        /// </summary>
        private bool _mainConnectionAvailable = true;
        private readonly List<EmpowerLiveApp> _connections = new List<EmpowerLiveApp>();
        private readonly IActionCenterConsumer _actionCenter;

        public LiveAppHandler(IActionCenterConsumer actionCenter, bool quitOnConnectionLost, bool useLimitedRpc = false)
        {
            _actionCenter = actionCenter;
            _quitOnConnectionLost = quitOnConnectionLost;
            _useLimitedRpc = useLimitedRpc;
        }

        /// <summary>
        /// Connections are disposed only when killConnections is true; otherwise this does nothing.
        /// </summary>
        public void Dispose(bool killConnections)
        {
            if (killConnections)
            {
                KillConnections();
            }
        }

        private void KillConnections()
        {
            lock (_connections)
            {
                foreach (var connection in _connections)
                {
                    connection.Dispose();
                }

                _connections.Clear();
            }
        }

        public IDisposable CreateLiveApp(ITextMessageCommunication communication)
        {
            bool isMainConnection;
            lock (_connections)
            {
                // Example: with limited RPC off, the first call takes the main role and clears the
                // flag, so a second concurrent call gets a non-main app. After the first
                // disconnects, the next call is main again.
                isMainConnection = !_useLimitedRpc && _mainConnectionAvailable;
                if (isMainConnection)
                {
                    _mainConnectionAvailable = false;
                }
            }

            Log.Debug($"New incoming connection is main? '{isMainConnection}'");
            var liveApp = new EmpowerLiveApp(communication, _actionCenter, isMainConnection);
            StartLiveAppConnection(liveApp);
            return liveApp;
        }

        private void StartLiveAppConnection(EmpowerLiveApp liveApp)
        {
            lock (_connections)
            {
                _connections.Add(liveApp);
            }

            StartConnectionWorker(liveApp);

            Log.Info("UI has connected to service.");
        }

        private void StartConnectionWorker(EmpowerLiveApp liveApp)
        {
            liveApp.Start();

            LongThread.Run(() =>
            {
                Log.Debug("UI connection has started");

                liveApp.WaitDisconnect();

                Log.Info("UI connection has disconnected.");

                lock (_connections)
                {
                    TearDownLiveApp(liveApp);
                }
            }, "Live App Connection");
        }

        private void TearDownLiveApp(EmpowerLiveApp liveApp)
        {
            _connections.Remove(liveApp);

            // Only the main connection frees the slot, may trigger a service shutdown and is
            // disposed here.
            if (!liveApp.IsMainConnection)
            {
                return;
            }

            Log.Debug("Removing main connection");

            _mainConnectionAvailable = true;
            if (_quitOnConnectionLost)
            {
                Log.Info("Shutting down the service because the UI connection is lost.");
                liveApp.Shutdown();
            }

            liveApp.Dispose();
        }
    }
}
