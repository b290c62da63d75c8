/*
 * Drives sign-in without a user interface by reacting to ActionCenter events. When a login action
 * is pending and the last attempt showed no errors, it answers the action from stored
 * configuration. Otherwise it records the errors, blocks on the timeout, then resubmits. That wait
 * ends early when SetConfigRenewed or Dispose cancels it. _newConfigReceived and _lastErrors are
 * shared between the event handlers and the status methods that RPC callers use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Service.Exceptions;
using Shared.Service.Interfaces;

namespace Shared.Service
{
    public class ServiceUiHandler : IServiceConfigHandler, IDisposable
    {
        private readonly ActionCenter _actionCenter;
        private readonly IConfiguratorManager _configurationManager;
        private readonly IPlatformTools _platformTools;
        private readonly bool _isPlap;

        private List<string> _lastErrors;
        private bool _newConfigReceived;
        private readonly BlockingTimeout _timeout = new BlockingTimeout(16000);

        private bool _stopRunning;

        public ServiceUiHandler(ActionCenter actionCenter, IConfiguratorManager configurationManager, IPlatformTools platformTools, bool isPlap = false)
        {
            _actionCenter = actionCenter;
            _configurationManager = configurationManager;
            _platformTools = platformTools;
            _isPlap = isPlap;

            _actionCenter.OnPendingConsumerActionsUpdated += ConsumerActionsUpdated;
            _actionCenter.OnConnectionStatus += ConnectionStatusUpdated;
        }

        /// <summary>
        /// _stopRunning is set before the cancel, so a login handler woken by the cancel sees it
        /// and returns without resubmitting.
        /// </summary>
        public void Dispose()
        {
            _stopRunning = true;
            _timeout.Cancel();
        }

        /// <summary>
        /// The flag is raised first, so the status reads "Waiting to apply new config" and errors
        /// stay hidden. The RetrieveSetup error callback clears the flag again and leaves that one
        /// error. Cancelling the timeout wakes any waiting login handler so that it resubmits
        /// straight away.
        /// </summary>
        public void SetConfigRenewed()
        {
            Log.Info("New config received.");
            _newConfigReceived = true;
            _actionCenter.ClearProfile();
            _actionCenter.SetupLogic.RetrieveSetup(e =>
            {
                _lastErrors = new List<string> {e.Message};
                _newConfigReceived = false;
            });
            _timeout.Cancel();
        }

        public void Reload()
        {
            Log.Info("Reloading configuration.");
            _configurationManager.ReloadConfiguration();
            SetConfigRenewed();
        }

        public string GetConnectionStatus()
        {
            if (_actionCenter.ConnectionStatus == ConnectionStatus.Disconnected)
            {
                // When disconnected, a pending config shows as waiting; otherwise the state is
                // reported as still signing in.
                return _newConfigReceived ? "Waiting to apply new config" : "Signing in";
            }
            // This check runs only when the status is not Disconnected, and it takes precedence
            // over the status name.
            if (!_platformTools.ShouldIBeRunning)
            {
                return "Another connection is currently active";
            }
            return GetConnectionStatusString(_actionCenter.ConnectionStatus);
        }

        private static string GetConnectionStatusString(ConnectionStatus status)
        {
            switch (status)
            {
                case ConnectionStatus.PartiallyConnected:
                    return "Connected to some gateways but not all.";
                case ConnectionStatus.NoneConnected:
                    return "Connected to 0 gateways.";
                default:
                    return status.ToString();
            }
        }

        public void RequestLogout()
        {
            // When already disconnected or disconnecting there is nothing to do, so no second
            // logout is issued.
            if (_actionCenter.ConnectionStatus == ConnectionStatus.Disconnected || _actionCenter.ConnectionStatus == ConnectionStatus.Disconnecting)
            {
                return;
            }
            _actionCenter.Logout();
        }

        public List<string> GetLastErrors()
        {
            // Errors are hidden while a new config is pending, so older errors are not reported
            // against it.
            return _newConfigReceived ? null : _lastErrors;
        }

        private void ConsumerActionsUpdated()
        {
            var pendingActions = _actionCenter.GetPendingConsumerActions();

            if (pendingActions == null || pendingActions.Count == 0)
            {
                return;
            }
            // Only the first pending action is considered, and only when it is a login action.
            var action = pendingActions[0];
            if (action is ILoginAction loginAction)
            {
                HandleLoginAction(loginAction);
            }
        }

        /// <summary>
        /// Any status other than Disconnected counts as progress: the old errors and the pending
        /// flag are cleared and the timeout is reset.
        /// </summary>
        private void ConnectionStatusUpdated(ConnectionStatus status)
        {
            if (status == ConnectionStatus.Disconnected)
            {
                return;
            }

            Log.Debug("Reset");
            _lastErrors = null;
            _newConfigReceived = false;
            _timeout.Reset();
        }

        private void HandleLoginAction(ILoginAction loginAction)
        {
            // Nothing is done while authentication is under way or after Dispose.
            if (loginAction.Authenticating || _stopRunning)
            {
                Log.Debug("Nothing to do");
                return;
            }

            // Only messages that ErrorMessage.HasError accepts count, so a list of non-error
            // messages is treated as no issues.
            var errors = GetErrors(loginAction);
            var seenIssues = errors != null && errors.Count > 0;

            try
            {
                // PLAP: what the logon screen hands over answers the action, whatever the last attempt showed
                if (!seenIssues || _isPlap && _newConfigReceived)
                {
                    // Under PLAP the pending flag is consumed here, so the next attempt that shows
                    // errors takes the wait path instead.
                    if (_isPlap)
                    {
                        _newConfigReceived = false;
                        loginAction.PlapResponse(_configurationManager);
                        return;
                    }
                    loginAction.ServiceResponse(_configurationManager);
                    return;
                }
            }
            catch (ProviderNotSupportedException e)
            {
                Log.Warn(e.Message);
                // An unsupported provider becomes the error shown to status callers and then
                // follows the same wait-and-resubmit path.
                errors = new List<string> {e.Message};
            }

            _lastErrors = errors;
            try
            {
                // The flag is cleared before waiting, so only a SetConfigRenewed call during the
                // wait raises it again.
                _newConfigReceived = false;
                // Blocks until the timeout elapses or is cancelled; a cancellation arrives as
                // OperationCanceledException.
                _timeout.Timeout();
            }
            catch (OperationCanceledException)
            {
                // Condition met
                Log.Debug("Timeout was cancelled");
                if (_stopRunning)
                {
                    return;
                }
            }
            // Resubmits once the wait ends, whether it ran out or was cut short by a config
            // renewal.
            loginAction.SubmitWithLinks(false);
        }

        /// <summary>
        /// Returns null when the action has no messages; the caller treats null the same as an
        /// empty list.
        /// </summary>
        private static List<string> GetErrors(ILoginAction loginAction)
        {
            var errorMessages = loginAction.GetErrorMessages();
            if (errorMessages == null)
            {
                return null;
            }
            return errorMessages.Where(ErrorMessage.HasError).Select(error => error.Message).ToList();
        }
    }
}
