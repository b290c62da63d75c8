/*
 * Converts control-channel app contracts and entitlement tokens into client-side app models.
 * ParseSiteApps turns each contract entry into one ClientApp per app data record, and every app
 * from an entry shares that entry's status and remedies. Entries whose URL fails the scheme check
 * are logged and skipped. ParseEntitlementApps builds an AppShortcutStore keyed by site name from
 * token entitlements. Both methods derive IDs and names through the same two helpers, so a
 * contract app and a token shortcut with equal entitlement and shortcut names get equal Ids.
 */
namespace Shared.Client.Logic.Components.ClientApps {
    using System;
    using System.IO;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;
    using Client.Logic.Components.ClientApps.Types;
    using Client.Logic.Components.ControlChannel.Contracts;
    using Debug;
    using App = Client.Logic.Components.ClientApps.Types.ClientApp;
    using App.Connection.LiveApps.Empower.Types;
    using Client.Logic.Components.UserAction.Types;

    public static class ClientAppParser {
        /// <summary>
        /// The dictionary key of each contract entry is used as the entitlement ID, and the site
        /// names are copied into every app built from it.
        /// </summary>
        public static List<App> ParseSiteApps(string siteName, string siteShortName, AppsContract appsContract) {
            var apps = new List<App>();

            foreach (var item in appsContract.Apps) {
                try {
                    string entitlementId = item.Key;
                    var contract = item.Value;

                    // The parse ignores case, and an unknown or missing status falls back to
                    // Available instead of dropping the app.
                    if (!Enum.TryParse(contract.Status, true, out ClientAppStatus status)) {
                        Log.Warn($"Could not parse incoming app status '{contract.Status}'");
                        status = ClientAppStatus.Available;
                    }

                    // A null remedy list becomes an empty one, and this single list instance is
                    // handed to every app created from this entry.
                    var remedies = contract.Remedies?.Select(ParseAppRemedyContract).ToList() ?? new List<ClientAppRemedy>();

                    var data = new List<AppDataContract>();
                    // When AppDatas is null or empty, the single AppData is used, so each entry
                    // yields at least one app record.
                    if (contract.AppDatas != null && contract.AppDatas.Count > 0) {
                        data = contract.AppDatas;
                    } else {
                        data.Add(contract.AppData);
                    }

                    // Apps are appended one record at a time, so if a later record of this entry
                    // fails URL validation, the records added before it stay in the result.
                    data.ForEach(appDataContract => {
                        string appId = ParseAppId(appDataContract.Name, entitlementId);
                        string appName = ParseAppName(appDataContract.Name, contract.DisplayName);
                        apps.Add(new App(appId, entitlementId, siteName, siteShortName, appName, status, ParseAppDataContract(appDataContract), remedies));
                    });

                    // Deduplicates the whole accumulated list by Id and keeps the first
                    // occurrence; for example, two records named "Mail" under entitlement "e1"
                    // both map to "e1-Mail", and only the first survives.
                    apps = apps.GroupBy(app => app.Id).Select(group => group.First()).ToList();
                } catch (InvalidDataException exception) {
                    Log.Warn($"Skipping App '{item.Value.DisplayName}': '{exception.Message}'");
                }
            }

            return new List<App>(apps);
        }

        /// <summary>
        /// Every shortcut starts unavailable with no remedies, and each site's list goes into the
        /// store under the site name; a repeated site name replaces the earlier list.
        /// </summary>
        public static AppShortcutStore ParseEntitlementApps(IEnumerable<Client.Tokens.SiteEntitlements> siteEntitlements) {
            var store = new AppShortcutStore();

            foreach (var siteEntitlement in siteEntitlements) {
                var shortcutsForSite = new List<AppShortcut>();
                foreach (var entitlement in siteEntitlement.Entitlements) {
                    entitlement.AppShortcuts.ForEach(shortcut => {
                        shortcutsForSite.Add(new AppShortcut {
                            Id = ParseAppId(shortcut.Name, entitlement.Name),
                            SiteName = siteEntitlement.Name,
                            SiteShortName = siteEntitlement.ShortName,
                            EntitlementName = entitlement.Name,
                            Name = ParseAppName(shortcut.Name, entitlement.DisplayName),
                            Description = shortcut.Description,
                            IconColor = shortcut.ColorCode,
                            Uri = shortcut.Url,
                            IsAvailable = false,
                            Remedies = new List<ClientAppRemedy>()
                        });
                    });
                }

                store.Add(siteEntitlement.Name, shortcutsForSite);
            }

            return store;
        }

        /// <summary>
        /// For example, name "Mail" with entitlement "e1" gives "e1-Mail", an empty name gives
        /// "e1", and an empty name with a null entitlement gives "".
        /// </summary>
        private static string ParseAppId(string shortcutName, string entitlementId) {
            return string.IsNullOrEmpty(shortcutName) ? entitlementId ?? "" : $"{entitlementId}-{shortcutName}";
        }

        /// <summary>
        /// The shortcut name wins when present; otherwise the entitlement display name is used,
        /// which may itself be null.
        /// </summary>
        private static string ParseAppName(string shortcutName, string displayName) {
            return string.IsNullOrEmpty(shortcutName) ? displayName : shortcutName;
        }

        private static ClientAppData ParseAppDataContract(AppDataContract contract) {
            if (contract.Url == null || !Regex.IsMatch(contract.Url, @"^[a-zA-Z][a-zA-Z0-9.+\-]*:[^ ""]*")) {
                throw new InvalidDataException($"Failed to validate the incoming URI '{contract.Url}'");
            }

            return new ClientAppData(
                contract.Description,
                contract.Url,
                contract.ColorCode
            );
        }

        private static ClientAppRemedy ParseAppRemedyContract(AppRemedyContract contract) {
            return new ClientAppRemedy(
                contract.Method,
                contract.Active,
                ParseRemedyParamsContract(contract.Params)
            );
        }

        private static ClientAppRemedyParams ParseRemedyParamsContract(AppRemedyParamsContract contract) {
            // The remedy properties carry only the claims suffix and provider ID from the
            // contract; the third argument is passed as null.
            var properties = new RemedyProperties(contract.ClaimsSuffix, contract.ProviderId, null);

            return new ClientAppRemedyParams(
                contract.ActionIdentifier,
                contract.Message,
                properties
            );
        }
    }
}
