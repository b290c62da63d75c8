/*
 * The UI-facing side of the action center. The UI reads connection status, sites, ringfence rules,
 * session details, settings, shortcuts and entitlements; issues commands such as Ready, Logout,
 * Shutdown and the setters; and subscribes to change events. IActionCenterProvider declares
 * setters for several of the values this interface only reads.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Site = Shared.Client.Vpn.Site;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    public delegate void SessionDetailsChangedDelegate();
    public delegate void PendingConsumerActionsUpdatedDelegate();
    public delegate void SendCurrentStateDelegate();
    public delegate void SessionDetailsUpdatedDelegate(SessionDetailsContract sessionDetailsContract);
    public delegate void AppShortcutsDelegate(AppShortcutStore appShortcut);
    public delegate void EntitlementTokenUpdatedDelegate();
    public delegate void ConfirmVersionUpdateDelegate();
    public delegate void AppTriggeredDelegate(string id);
    public delegate void AppCanceledDelegate();

    public interface IActionCenterConsumer
    {
        /// <summary>
        /// Takes the same ReadyParams that the provider's ReadyDelegate carries.
        /// </summary>
        void Ready(ReadyParams readyParams);
        /// <summary>
        /// The error message comes first and the credentials flag second, while the provider's
        /// LogoutDelegate takes removeCredentials first.
        /// </summary>
        void Logout(Types.ErrorMessage errorMessage, bool clearCredentials);
        void Shutdown();
        void SetAutoStart(bool autoStart);
        void SetAutoSaml(bool autoSaml);
        void SetDisplayName(string displayName);
        void SetLocale(string locale);
        event AppShortcutsDelegate OnAppShortcutsUpdated;
        event ConnectionStatusDelegate OnConnectionStatus;
        event SitesUpdatedDelegate OnSitesUpdated;
        event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        /// <summary>
        /// These match AppTriggeredDelegate, which takes an id, and AppCanceledDelegate, which
        /// takes nothing.
        /// </summary>
        void AppTriggered(string id);
        void AppCanceled();
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        /// <summary>
        /// The provider's RequestNewInput and RemoveRequest take the same IAction type.
        /// </summary>
        List<IAction> GetPendingConsumerActions();
     
        event SendCurrentStateDelegate OnSendCurrentState;
        event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        ConnectionStatus ConnectionStatus { get; }
        /// <summary>
        /// Site is aliased to Shared.Client.Vpn.Site by the using directive above.
        /// </summary>
        List<Site> Sites { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        SessionDetailsContract SessionDetails { get; }
        AppSettings AppSettings { get; }
        AppShortcutStore AppShortcutStore { get; }
        List<SiteEntitlements> SiteEntitlements { get; }
        /// <summary>
        /// The provider exposes a property of the same BiDirectionalDictionary type.
        /// </summary>
        BiDirectionalDictionary<Logic.Components.Ui.ProviderActions.IUserAction> UserActionToId { get; }
        Profile.SetupLogic SetupLogic { get; }
    }
}
