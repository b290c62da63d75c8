/*
 * Holds the state that the Empower views render: settings, session details, pending user actions,
 * sites, app shortcuts, site entitlements and the current view type. Every list field starts out
 * empty rather than null, and AppSettings can only be set through the constructor.
 */
using System.Collections.Generic;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Tokens;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower.Types {
    public class ModelData {
        public AppSettings AppSettings { get; }

        public SessionDetailsContract SessionDetails = new SessionDetailsContract();

        public List<IUserAction> UserActions = new List<IUserAction>();

        public List<Site> Sites = new List<Site>();

        public List<AppShortcut> AppShortcuts = new List<AppShortcut>();

        public List<SiteEntitlements> SiteEntitlements = new List<SiteEntitlements>();

        public ModelViewType View;

        public ModelData(AppSettings appSettings) {
            AppSettings = appSettings;
        }

        /// <summary>
        /// Four view types count as logged in; any other ModelViewType value, including states
        /// before login, returns false.
        /// </summary>
        public static bool IsLoggedIn(ModelViewType type) {
            return type == ModelViewType.Connecting ||
                   type == ModelViewType.Connected ||
                   type == ModelViewType.NoneConnected ||
                   type == ModelViewType.PartiallyConnected;
        }
    }
}
