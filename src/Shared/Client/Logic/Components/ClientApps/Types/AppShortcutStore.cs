/*
 * Groups app shortcuts by key, with one list per key; the parser uses site names as keys. Add
 * replaces any existing list for a key, and Merge only fills keys this store lacks. GetShortcuts
 * flattens every list into one sequence sorted by Name.
 */
namespace Shared.Client.Logic.Components.ClientApps.Types {
    using System.Collections.Generic;
    using System.Linq;
    using App.Connection.LiveApps.Empower.Types;

    public class AppShortcutStore {
        private Dictionary<string, List<AppShortcut>> SiteAppShortcuts { get; }

        public AppShortcutStore() {
            SiteAppShortcuts = new Dictionary<string, List<AppShortcut>>();
        }

        public IEnumerable<AppShortcut> GetShortcuts() {
            var appShortcuts = new List<AppShortcut>();

            foreach (var siteAppShortcut in SiteAppShortcuts.Values) {
                appShortcuts.AddRange(siteAppShortcut);
            }

            // Flattening happens at call time, but sorting is deferred until the result is
            // enumerated; shortcuts with equal Names keep their flattened order.
            return appShortcuts.OrderBy(shortcut => shortcut.Name);
        }

        public void Add(string id, List<AppShortcut> shortcuts) {
            if (SiteAppShortcuts.ContainsKey(id)) {
                SiteAppShortcuts.Remove(id);
            }

            SiteAppShortcuts.Add(id, shortcuts);
        }

        public void Clear() {
            SiteAppShortcuts.Clear();
        }

        public void Merge(AppShortcutStore newStore) {
            foreach (var newKeyValue in newStore.SiteAppShortcuts) {
                string id = newKeyValue.Key;

                // Existing keys win, so Merge never overwrites this store's lists.
                if (SiteAppShortcuts.ContainsKey(id)) {
                    continue;
                }

                // The other store's list object is added itself rather than copied, so both stores
                // share it afterwards.
                Add(id, newKeyValue.Value);
            }
        }
    }
}
