/*
 * Internal state active after login that derives the reported connection status from site
 * connectivity. Each Process call first runs the business logic's sub-logic, then decides the
 * status. It reports Connected once startup is done, drops back to Connecting with a re-armed
 * timer if a connected session loses that, and after the connecting timeout reports NotConnected
 * or Partial. RefreshConnectionStatus is called only when the status differs from the previous
 * tick. The only allowed transitions are to another LoggedInState or to a DisconnectingState.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    internal class LoggedInState : InternalState
    {
        /// <summary>
        /// Limits how long Connecting is shown before a Partial or NotConnected result is reported.
        /// It is reset on success and re-armed on connection loss.
        /// </summary>
        private Timeout _connectingTimeout;
        private ConnectionStatus _prevConnectedSitesStatus = ConnectionStatus.Connecting;

        public LoggedInState(BusinessLogic businessLogic, int connectingTimeout) 
        : base(businessLogic, ConnectionStatus.Connecting)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
        }

        protected override bool IsValidTransition(IInternalState newState)
        {
            return newState is LoggedInState || newState is DisconnectingState;
        }

        public override void Process(Time currentTime)
        {
            BusinessLogic.ProcessSubLogic(currentTime);
            
            // Starts from the previous value, so the status holds when no branch applies, for
            // example while still Connecting before the timeout.
            var connectionStatus = _prevConnectedSitesStatus;
            var connectedSitesStatus = BusinessLogic.GetConnectedSites();
            // The startup state is when BusinessLogic is in every other than Idle, 
            // if BusinessLogic status is Idle and its connection status is All then there is 
            // no startup anymore.
            var startupDone = (BusinessLogic.Status == LogicStatus.Idle) && (connectedSitesStatus == BusinessLogic.ConnectedSitesStatus.All);
            if(startupDone)
            {
                connectionStatus = ConnectionStatus.Connected;
                _connectingTimeout.Reset();
            }
            else if (_prevConnectedSitesStatus == ConnectionStatus.Connected)
            {
                // in case of startup is done but lost connection.
                connectionStatus = ConnectionStatus.Connecting;
                // Example: the session is Connected and one site drops, so the status becomes
                // Connecting and the timer restarts. If not all sites are back when it expires,
                // the status becomes Partial, or NotConnected when no site is connected.
                _connectingTimeout.ActivateTimeout(currentTime, Timeout.Behavior.Normal);
            }
            else if (_connectingTimeout.HasTimedOut(currentTime))
            {
                _connectingTimeout.TimeoutBehavior = Timeout.Behavior.Inactive;
                connectionStatus = (connectedSitesStatus == BusinessLogic.ConnectedSitesStatus.None)
                    ? ConnectionStatus.NotConnected : ConnectionStatus.Partial;
            }

            // Refreshing only on change avoids repeating the same notification on every tick.
            if (connectionStatus != _prevConnectedSitesStatus)
            {
                ConnectionStatus = connectionStatus;
                BusinessLogic.RefreshConnectionStatus();
            }

            _prevConnectedSitesStatus = connectionStatus;
        }

        /// <summary>
        /// Replaces the timer with a fresh one and sets both the exposed and the remembered status
        /// back to Connecting, so the next Process call starts the cycle over.
        /// </summary>
        public void ResetTimeout(int connectingTimeout)
        {
            _connectingTimeout = new Timeout(connectingTimeout, Timeout.Behavior.Normal);
            ConnectionStatus = ConnectionStatus.Connecting;
            _prevConnectedSitesStatus = ConnectionStatus.Connecting;
        }

        public override string ToString()
        {
            return "loggedin";
        }
    }
}
