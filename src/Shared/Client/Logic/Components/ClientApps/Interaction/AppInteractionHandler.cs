/*
 * Runs the steps that follow a press on an app shortcut. It builds an AppInteraction for the
 * stored app, shows its remedies one by one, and launches the app's URI once none remain, unless
 * the app is blocked. UserActionFinished only sets a flag; the next step runs on the next
 * SynchronizeInteractions call. Only one interaction is held; a new press, a cancel or the end of
 * the steps disposes it.
 */
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interaction.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction {
    public class AppInteractionHandler : IUserActionEndListener {
        private readonly ClientAppStore _clientAppStore;
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly IAppLauncher _appLauncher;

        private AppInteraction _existingAppInteraction;
        private bool _processNextInteraction;

        public AppInteractionHandler(ClientAppStore clientAppStore,
            IUserActionInteractionProvider userActionInteractionProvider,
            IAppLauncher appLauncher) {
            _clientAppStore = clientAppStore;
            _userActionInteractionProvider = userActionInteractionProvider;
            _appLauncher = appLauncher;
        }

        /// <summary>
        /// The earlier interaction is disposed before the id check, so pressing an unknown app
        /// still ends the previous one. The MissingIdException goes to the caller.
        /// </summary>
        public void HandleAppPressed(string id) {
            Log.Info("Starting the process for App Shortcut '" + id + "'.");

            if (_existingAppInteraction != null) {
                DisposeAppInteraction();
            }

            if (!_clientAppStore.StoredAppExists(id)) {
                throw new MissingIdException("Could not retrieve stored client app with ID '" + id + "'");
            }

            var appStoreFetcher = new ClientAppStoreFetcher(id, this._clientAppStore);
            ClientApp clientApp = appStoreFetcher.GetClientApp();

            _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, appStoreFetcher, clientApp.DisplayName);

            NextUserActionInteraction();
        }

        public void HandleAppCanceled() {
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        /// <summary>
        /// Example with active remedies A and B: a press shows A; when A finishes the flag is set
        /// and the next call shows B. After B, the next call finds none left and launches the app.
        /// Calls without the flag do nothing.
        /// </summary>
        public void SynchronizeInteractions() {
            if (!_processNextInteraction) {
                return;
            }

            _processNextInteraction = false;
            NextUserActionInteraction();
        }

        /// <summary>
        /// Returns early while a remedy is being shown, keeping the interaction. After launching,
        /// or after a MissingIdException, it clears the interaction.
        /// </summary>
        private void NextUserActionInteraction() {
            if (_existingAppInteraction == null) {
                Log.Warn("App Shortcut is not available for interaction.");
                return;
            }

            try {
                if (_existingAppInteraction.InteractionsExists()) {
                    _existingAppInteraction.PrepareNextInteraction(this);
                    return;
                }
                else {
                    AppInteractionFinished();
                }
            }
            catch (MissingIdException e) {
                Log.Warn("Failed to prepare user interaction on app with message '" + e.Message + "'");
            }

            DisposeAppInteraction();
        }

        public void UserActionFinished() {
            _processNextInteraction = true;
        }

        private void AppInteractionFinished() {
            var uri = _existingAppInteraction.GetAppUri();
            var displayName = _existingAppInteraction.GetAppDisplayName();

            // Checked only after all remedies are done, so a blocked app still shows its remedies
            // before the launch is refused.
            if (!_existingAppInteraction.InteractionBlocked()) {
                try {
                    _appLauncher.Launch(uri, displayName);
                } catch (Logic.Exceptions.ErrorMessageException e) {
                    Log.Error("App " + uri + " crashed unexpectedly. " + e.Message);
                }
            }
            else {
                Log.Info("AppShortcut URL was prevented from opening. " + uri);
            }

            DisposeAppInteraction();
        }

        private void DisposeAppInteraction() {
            this._processNextInteraction = false;
            this._existingAppInteraction?.Dispose();
            this._existingAppInteraction = null;
        }
    }
}
