/*
 * Keeps the apps reported by each source, keyed by source ID, with each app tagged by whether its
 * source was connected at update time. Update replaces a source's entire entry,
 * RemoveUnusedSources drops entries for sources no longer present, and lookups by app Id scan
 * every source. Every method takes _storeLock, directly or through TryGetStoredApp. GetStoredApps
 * hands out the live dictionary, so callers read it outside that lock.
 */
namespace Shared.Client.Logic.Components.ClientApps.Store {
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using Client.Logic.Components.ClientApps.Types;

    public class ClientAppStore {
        private readonly object _storeLock = new object();
        private readonly ConcurrentDictionary<string, IEnumerable<StoredClientApp>> _storedSourceClientApps;

        public ClientAppStore() {
            _storedSourceClientApps = new ConcurrentDictionary<string, IEnumerable<StoredClientApp>>();
        }

        public ConcurrentDictionary<string, IEnumerable<StoredClientApp>> GetStoredApps() {
            lock (_storeLock) {
                return _storedSourceClientApps;
            }
        }

        /// <summary>
        /// The comparison is against ClientApp.Id, which is "entitlement-name" for named records
        /// rather than the bare entitlement ID. If two sources hold the same Id, the first one met
        /// in dictionary enumeration wins; a miss returns false with a default StoredClientApp.
        /// </summary>
        public bool TryGetStoredApp(string entitlementId, out StoredClientApp foundStoredClientApp) {
            lock (_storeLock) {
                foreach (var storedClientApps in _storedSourceClientApps.Values) {
                    foreach (var storedClientApp in storedClientApps) {
                        if (storedClientApp.ClientApp.Id != entitlementId) {
                            continue;
                        }

                        foundStoredClientApp = storedClientApp;
                        return true;
                    }
                }

                foundStoredClientApp = new StoredClientApp();
                return false;
            }
        }

        public bool StoredAppExists(string entitlementId) {
            return TryGetStoredApp(entitlementId, out _);
        }

        public void Update(string storeId, bool sourceConnected, IEnumerable<ClientApp> clientAppsEnumerable) {
            lock (_storeLock) {
                // ToList snapshots the caller's apps, but Select is deferred, so the stored value
                // is a query that builds new StoredClientApp values on each enumeration.
                var storedApps = clientAppsEnumerable.ToList()
                    .Select(app => new StoredClientApp(sourceConnected, app));

                // Remove followed by add under the lock acts as an overwrite of any earlier entry
                // for this source.
                if (_storedSourceClientApps.ContainsKey(storeId)) {
                    _storedSourceClientApps.TryRemove(storeId, out _);
                }

                _storedSourceClientApps.TryAdd(storeId, storedApps);
            }
        }

        public void RemoveUnusedSources(IEnumerable<string> existingIdsEnumerable) {
            lock (_storeLock) {
                var existingIds = existingIdsEnumerable.ToList();

                // Keys to drop are collected in one pass and removed in a second pass.
                var removeIds = new List<string>();
                foreach (var storedApps in _storedSourceClientApps) {
                    var id = storedApps.Key;

                    if (!existingIds.Contains(id)) {
                        removeIds.Add(id);
                    }
                }

                foreach (var removeKey in removeIds) {
                    _storedSourceClientApps.TryRemove(removeKey, out _);
                }
            }
        }
    }
}
