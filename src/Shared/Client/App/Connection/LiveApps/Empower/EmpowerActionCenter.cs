/*
 * Adapts an IActionCenterConsumer to one Empower UI connection. It subscribes to the consumer's
 * events on construction and re-raises each one as its own event, carrying freshly read data such
 * as the current view, sites, shortcuts or session details. Requests from the UI arrive through
 * the Respond, Activate, Deactivate and logout methods and are forwarded to the consumer, with
 * user actions looked up by their string ids. SendState bundles the whole current state into one
 * ModelData. Dispose detaches every handler; until then the consumer keeps this object subscribed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.App.Connection.LiveApps.Empower.Types;
using Shared.Client.App.Connection.LiveApps.Empower.View;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.ProviderActions.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Vpn;

namespace Shared.Client.App.Connection.LiveApps.Empower
{
    public class EmpowerActionCenter : IDisposable
    {
        public event ViewActionUpdatedDelegate OnViewActionUpdated;
        public event UserActionsUpdatedDelegate OnUserActionsUpdated;
        public event CurrentViewUpdatedDelegate OnCurrentViewUpdated;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event AppShortcutsUpdatedDelegate OnAppShortcutsUpdated;
        public event AppSettingsUpdatedDelegate OnAppSettingsUpdated;
        public event SessionDetailsUpdatedDelegate OnSessionDetailsUpdated;
        public event SendStateDelegate OnSendCurrentState;
        public event EntitlementListUpdatedDelegate OnEntitlementListUpdated;

        public SetupLogic SetupLogic => ActionCenter.SetupLogic;

        /// <summary>
        /// Yields the first view action among the pending consumer actions, and null when the
        /// consumer returns no list.
        /// </summary>
        public IViewAction ViewAction
        {
            get
            {
                var foundActions = ActionCenter.GetPendingConsumerActions();
                return foundActions?.FindFirstViewAction();
            }
        }

        public AppSettings AppSettings => ActionCenter.AppSettings;
        public List<RingfenceRuleContract> RingfenceRules => ActionCenter.RingfenceRules;

        /// <summary>
        /// Recomputed on every read from the consumer's connection status, the setup and the
        /// current view action.
        /// </summary>
        public ModelViewType CurrentView =>
            ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, this.AppSettings.Setup, ViewAction);

        private IActionCenterConsumer ActionCenter { get; }

        public EmpowerActionCenter(IActionCenterConsumer actionCenter)
        {
            ActionCenter = actionCenter;
            // Two handlers share this event: one pushes the view action and the other pushes the
            // user-action list. Each subscription here has a matching removal in Dispose.
            ActionCenter.OnPendingConsumerActionsUpdated += ViewActionUpdated;
            ActionCenter.OnPendingConsumerActionsUpdated += UserActionsUpdated;
            ActionCenter.OnConnectionStatus += CurrentViewUpdated;
            ActionCenter.OnSitesUpdated += SitesUpdated;
            ActionCenter.OnSendCurrentState += SendState;
            ActionCenter.OnAppShortcutsUpdated += AppShortcutsUpdated;
            ActionCenter.OnSessionDetailsChanged += SessionDetailsUpdated;
            ActionCenter.OnEntitlementTokenUpdated += HandleOnEntitlementTokenUpdated;
        }

        public void Dispose()
        {
            ActionCenter.OnPendingConsumerActionsUpdated -= ViewActionUpdated;
            ActionCenter.OnPendingConsumerActionsUpdated -= UserActionsUpdated;
            ActionCenter.OnConnectionStatus -= CurrentViewUpdated;
            ActionCenter.OnSitesUpdated -= SitesUpdated;
            ActionCenter.OnSendCurrentState -= SendState;
            ActionCenter.OnAppShortcutsUpdated -= AppShortcutsUpdated;
            ActionCenter.OnSessionDetailsChanged -= SessionDetailsUpdated;
            ActionCenter.OnEntitlementTokenUpdated -= HandleOnEntitlementTokenUpdated;
        }

        /// <summary>
        /// Clearing the id map makes every id handed out earlier fail in GetAction.
        /// </summary>
        public void CleanUp()
        {
            ActionCenter.UserActionToId.Clear();
        }

        public void RespondToSetLocale(string locale)
        {
            ActionCenter.SetLocale(locale);
        }

        public void RespondToAutoStart(bool autoStart)
        {
            // The setting is changed first so that the settings event carries the new value.
            ActionCenter.SetAutoStart(autoStart);
            SettingsUpdated();
        }

        public void RespondToAutoSaml(bool autoSaml)
        {
            ActionCenter.SetAutoSaml(autoSaml);
            SettingsUpdated();
        }

        /// <summary>
        /// An unknown id throws inside GetAction, and an id that maps to a different action type
        /// throws here. A found action is flagged as processing before it is submitted.
        /// </summary>
        public void RespondToClientUpdate(string id)
        {
            if (GetAction(id) is NewClientUpdateAction clientUpdateAction)
            {
                clientUpdateAction.Processing = true;
                clientUpdateAction.Submit();
            }
            else
            {
                throw new Exception($"Could not find clientUpdateAction with id '{id}'");
            }
        }

        public void RespondToAppTriggered(string id)
        {
            ActionCenter.AppTriggered(id);
        }

        public void RespondAppCanceled()
        {
            ActionCenter.AppCanceled();
        }

        /// <summary>
        /// Resolves an id through the consumer's id map and throws rather than return null, so
        /// callers can use the result directly.
        /// </summary>
        public IUserAction GetAction(string id)
        {
            ActionCenter.UserActionToId.GetObjectFromId(id, out IUserAction foundAction);
            if (foundAction == null)
            {
                throw new Exception($"Could not find userAction with id '{id}'");
            }

            return foundAction;
        }

        public void ActivateAction(string id)
        {
            GetAction(id).Activate();
        }

        public void DeactivateAction(string id)
        {
            GetAction(id).Deactivate();
        }

        /// <summary>
        /// Builds a full snapshot in one object. AppShortcuts is null when the consumer has no
        /// shortcut store; the other fields are passed through as read.
        /// </summary>
        private void SendState()
        {
            var modelData = new ModelData(this.AppSettings)
            {
                View = ConnectionStatusToViewParser.Parse(ActionCenter.ConnectionStatus, this.AppSettings.Setup, ViewAction),
                SessionDetails = ActionCenter.SessionDetails,
                UserActions = GetUserActions(),
                Sites = ActionCenter.Sites,
                AppShortcuts = ActionCenter.AppShortcutStore?.GetShortcuts().ToList(),
                SiteEntitlements = ActionCenter.SiteEntitlements
            };

            OnSendCurrentState?.Invoke(modelData);
        }

        /// <summary>
        /// No event is raised when the pending actions hold no view action.
        /// </summary>
        private void ViewActionUpdated()
        {
            var foundActions = ActionCenter.GetPendingConsumerActions();
            if (foundActions.FindFirstViewAction() == null)
            {
                return;
            }

            OnViewActionUpdated?.Invoke(ViewAction);
        }

        private List<IUserAction> GetUserActions()
        {
            var foundActions = ActionCenter.GetPendingConsumerActions();
            return foundActions.GetUserActions();
        }

        /// <summary>
        /// Each OTP seed information action is submitted on its own thread-pool task that is not
        /// awaited, so the user-action event fires without waiting for those submissions.
        /// </summary>
        private void UserActionsUpdated()
        {
            var updatedActions = GetUserActions();

            foreach (IAction seedAction in ActionCenter.GetPendingConsumerActions().FindAll(action => action is OtpSeedInformationAction))
            {
                Task.Run(() => seedAction.Submit());
            }

            OnUserActionsUpdated?.Invoke(updatedActions);
        }

        /// <summary>
        /// On Disconnecting the id map is cleared before the view is computed, so ids from the
        /// ended session no longer resolve.
        /// </summary>
        private void CurrentViewUpdated(ConnectionStatus connectionStatus)
        {
            if (connectionStatus == ConnectionStatus.Disconnecting)
            {
                CleanUp();
            }

            var currentView = ConnectionStatusToViewParser.Parse(connectionStatus, this.AppSettings.Setup, ViewAction);

            OnCurrentViewUpdated?.Invoke(currentView);
        }

        private void SitesUpdated()
        {
            var sites = ActionCenter.Sites;
            OnSitesUpdated?.Invoke(sites);
        }

        /// <summary>
        /// The store's shortcuts are copied into a list at the moment of the event.
        /// </summary>
        private void AppShortcutsUpdated(Logic.Components.ClientApps.Types.AppShortcutStore appShortcutStore)
        {
            OnAppShortcutsUpdated?.Invoke(appShortcutStore.GetShortcuts().ToList());
        }

        private void SettingsUpdated()
        {
            OnAppSettingsUpdated?.Invoke(this.AppSettings);
        }

        private void SessionDetailsUpdated()
        {
            OnSessionDetailsUpdated?.Invoke(ActionCenter.SessionDetails);
        }

        private void HandleOnEntitlementTokenUpdated()
        {
            OnEntitlementListUpdated?.Invoke(ActionCenter.SiteEntitlements);
        }

        /// <summary>
        /// Logout and Disconnect make the same consumer call and differ only in the second
        /// argument: true here, false in Disconnect.
        /// </summary>
        public void Logout()
        {
            ActionCenter.Logout(null, true);
        }

        public void Disconnect()
        {
            ActionCenter.Logout(null, false);
        }

        public void ShutdownClient()
        {
            ActionCenter.Shutdown();
        }

        public void Ready(ReadyParams readyParams)
        {
            ActionCenter.Ready(readyParams);
        }
    }
}
