/*
 * Binds one app ID to a store so that the current ClientApp can be re-read on demand. GetClientApp
 * looks the ID up on every call, so it reflects the latest Update and throws MissingIdException
 * once the app has been removed.
 */
namespace Shared.Client.Logic.Components.ClientApps.Store {
    using Client.Logic.Components.ClientApps.Interaction.Exceptions;
    using Client.Logic.Components.ClientApps.Types;

    public class ClientAppStoreFetcher {
        private readonly string _entitlementId;
        private readonly ClientAppStore _clientAppStore;

        public ClientAppStoreFetcher(string entitlementId, ClientAppStore clientAppStore) {
            _entitlementId = entitlementId;
            _clientAppStore = clientAppStore;
        }

        public ClientApp GetClientApp() {
            if (!_clientAppStore.TryGetStoredApp(_entitlementId, out var storedApp)) {
                throw new MissingIdException($"Could not retrieve stored client app with entitlement ID '{_entitlementId}'");
            }
            return storedApp.ClientApp;
        }
    }
}
