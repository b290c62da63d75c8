/*
 * Turns stored client apps into flat AppShortcut values, grouped under the same keys as the source
 * dictionary. FromClientApps walks each dictionary entry and stores the list that FromClientApp
 * builds under that entry's key in a new AppShortcutStore. IsAvailable is the negation of the
 * app's IsBlocked result, and IsConnected copies the stored app's Connected flag.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types {
    public struct AppShortcut {
        public string Id;
        public string Name;
        public string EntitlementName;
        public string SiteName;
        public string SiteShortName;
        public string Description;
        public string BlockedDescription;
        public string Uri;
        public int IconColor;
        public bool IsAvailable;
        public bool IsConnected;
        public List<ClientAppRemedy> Remedies;

        /// <summary>
        /// Enumerating a ConcurrentDictionary takes no lock, so entries added or removed by other
        /// threads during the loop may or may not appear in the returned store.
        /// </summary>
        public static AppShortcutStore FromClientApps(ConcurrentDictionary<string, IEnumerable<StoredClientApp>> sourceClientApps) {
            AppShortcutStore appShortcutStore = new AppShortcutStore();
            foreach (var sourceApp in sourceClientApps) {
                appShortcutStore.Add(sourceApp.Key, FromClientApp(sourceApp.Value));
            }

            return appShortcutStore;
        }

        /// <summary>
        /// ToList builds the shortcuts immediately, so later changes to the stored apps do not
        /// alter the returned values, except Remedies, which holds the same list instance as the
        /// client app.
        /// </summary>
        private static List<AppShortcut> FromClientApp(IEnumerable<StoredClientApp> storedClientApps) {
            return storedClientApps.Select(app => new AppShortcut {
                Id = app.ClientApp.Id,
                Name = app.ClientApp.DisplayName,
                EntitlementName = app.ClientApp.EntitlementName,
                Description = app.ClientApp.Data.Description,
                BlockedDescription = app.ClientApp.BlockedDescription,
                SiteName = app.ClientApp.SiteName,
                SiteShortName = app.ClientApp.SiteShortName,
                Uri = app.ClientApp.Data.Uri,
                IconColor = app.ClientApp.Data.Color,
                IsAvailable = !app.ClientApp.IsBlocked(),
                IsConnected = app.Connected,
                Remedies = app.ClientApp.Remedies
            }).ToList();
        }
    }
}
