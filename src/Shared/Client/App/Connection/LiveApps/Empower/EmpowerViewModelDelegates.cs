/*
 * Declares the callback signatures for Empower view-model updates. Each one takes the updated
 * value: the current view type, a view action, sites, site entitlements, app shortcuts, user
 * actions, or the whole ModelData to send as state.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using System.Collections.Generic;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public delegate void CurrentViewUpdatedDelegate(ModelViewType view);

    /// <summary>
    /// The parameter is named loginAction, but any IViewAction can be passed.
    /// </summary>
    public delegate void ViewActionUpdatedDelegate(IViewAction loginAction);

    public delegate void SitesUpdatedDelegate(List<Site> sites);

    public delegate void EntitlementListUpdatedDelegate(List<SiteEntitlements> entitlements);

    public delegate void AppShortcutsUpdatedDelegate(List<AppShortcut> appShortcuts);

    public delegate void UserActionsUpdatedDelegate(List<IUserAction> userActions);

    public delegate void SendStateDelegate(ModelData modelData);
}
