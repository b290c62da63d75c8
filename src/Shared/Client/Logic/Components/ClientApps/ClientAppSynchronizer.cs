/*
 * Moves app changes from sources into the ClientAppStore and publishes a merged shortcut list to
 * the action center. StoreInitialList parses entitlement tokens into a base shortcut store and
 * flags a pending refresh. SynchronizeApps runs only when a source changed or that flag is set; it
 * then consumes the changed sources into the store and rebuilds the list. When the list is
 * rebuilt, shortcuts derived from stored apps take precedence over base shortcuts under the same
 * key.
 */
namespace Shared.Client.Logic.Components.ClientApps {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Client.Logic.Components.ClientApps.Store;
    using Client.Logic.Components.ClientApps.Interfaces;
    using Client.Logic.Components.ClientApps.Types;
    using Logic.Components.Ui.Interfaces;
    using App.Connection.LiveApps.Empower.Types;
    using Tokens;
    using Debug;
    using Shared.Extensions;

    public class ClientAppSynchronizer {
        private readonly IActionCenterProvider _actionCenter;
        private readonly ClientAppStore _clientAppStore;
        private AppShortcutStore _baseShortcutStore;
        /// <summary>
        /// Set by StoreInitialList so that the next SynchronizeApps call rebuilds the list even
        /// when no source reports a change.
        /// </summary>
        private bool _initialListUpdated;

        public ClientAppSynchronizer(ClientAppStore clientAppStore, IActionCenterProvider actionCenter) {
            _clientAppStore = clientAppStore;
            _actionCenter = actionCenter;
            _baseShortcutStore = new AppShortcutStore();
        }

        public void SynchronizeApps(IEnumerable<IClientAppSourceProvider> appSourcesEnumerable) {
            var appSources = appSourcesEnumerable.ToList();

            // Early exit only when no source changed and no initial list is pending; either
            // condition alone triggers a full pass.
            if (!appSources.Any(provider => provider.SourceChanged) && !_initialListUpdated) {
                return;
            }

            _initialListUpdated = false;

            SynchronizeSources(appSources);
            UpdateAppList();
        }

        private void SynchronizeSources(List<IClientAppSourceProvider> appSources) {
            // Store entries for source IDs absent from this call are dropped before the changed
            // sources are applied, whether or not any other source changed.
            _clientAppStore.RemoveUnusedSources(appSources.Select(provider => provider.Id));
            foreach (var appSource in appSources) {
                if (appSource == null || !appSource.SourceChanged) {
                    continue;
                }

                string sourceId = appSource.Id;
                // Consuming clears SourceChanged, so each change is processed once.
                var clientApps = appSource.ConsumeClientApps();

                // A null list leaves the store's previous entry for this source untouched, and
                // since the flag is already cleared, the source is not retried until it changes
                // again.
                if (clientApps == null) {
                    Log.Debug(LogExtensions.CreateCallerLog(sourceId, "App source is empty."));
                    continue;
                }

                Log.Info(LogExtensions.CreateCallerLog(sourceId, $"App source is {(appSource.IsOnline ? "online" : "offline")} with {clientApps.Count} client {(clientApps.Count <= 1 ? "app" : "apps")}."));

                if (Log.IsDebugEnabled) {
                    Log.Debug(LogExtensions.CreateCallerLog(sourceId, $"Client apps: [{string.Join(", ", clientApps.Select(app => "{" + app.ToString() + "}"))}]."));
                }

                // Replaces this source's whole entry in the store together with its current online
                // state.
                _clientAppStore.Update(appSource.Id, appSource.IsOnline, clientApps);
            }
        }

        public void StoreInitialList(IEnumerable<SiteEntitlements> entitlementTokens) {
            try {
                _baseShortcutStore = ClientAppParser.ParseEntitlementApps(entitlementTokens);
                _initialListUpdated = true;
            } catch (Exception exception) {
                Log.Error($"Could not parse apps '{exception.Message}'");
            }
        }

        private void UpdateAppList() {
            var shortcutStore = AppShortcut.FromClientApps(_clientAppStore.GetStoredApps());

            // Only base-store keys that the app-derived store lacks are added.
            shortcutStore.Merge(_baseShortcutStore);

            _actionCenter.AppShortcutStore = shortcutStore;
        }
    }
}
