/*
 * The logic-facing side of the action center. Setters take connection status, sites, entitlements,
 * ringfence rules, session details, settings and shortcuts. RequestNewInput and RemoveRequest add
 * and remove pending actions, and events report shutdown, logout, ready, wipe, settings, locale,
 * cleanup and shortcut launches.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Types;
using Shared.Client.Vpn;
using SiteEntitlements = Shared.Client.Tokens.SiteEntitlements;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// Carries the same uri and source as IAppLauncher.Launch, plus a success flag.
    /// </summary>
    public delegate void AppShortcutLaunchedDelegate(string uri, string source, bool succeeded);
    public delegate void CleanUpStateDelegate();
    public delegate void ConnectionStatusDelegate(ConnectionStatus status);
    public delegate void LocaleInvokedDelegate(string locale);
    public delegate void LogoutDelegate(bool removeCredentials, Types.ErrorMessage errorMessage);
    public delegate void ReadyDelegate(ReadyParams readyParams);
    public delegate void ShutdownDelegate();
    public delegate void SitesUpdatedDelegate();
    public delegate void WipeDataDelegate();
    public delegate void AppSettingsUpdatedDelegate(AppSettings settings);

    public interface IActionCenterProvider : IAppLauncher
    {
        void SendCurrentState();
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event AppSettingsUpdatedDelegate OnSettingsUpdated;

        event LocaleInvokedDelegate OnLocaleInvoked;

        event CleanUpStateDelegate OnCleanUpState;

        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        
        void CleanUp();

        void RequestNewInput(IAction action);
        /// <summary>
        /// silent is optional and defaults to false.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false); 

        BiDirectionalDictionary<Logic.Components.Ui.ProviderActions.IUserAction> UserActionToId { get; }

        /// <summary>
        /// SetupLogic, ConnectionStatus, Sites and RingfenceRules are write-only here, while the
        /// consumer interface reads them.
        /// </summary>
        Profile.SetupLogic SetupLogic { set; }

        ConnectionStatus ConnectionStatus { set; }

        List<Site> Sites { set; }
        /// <summary>
        /// SiteEntitlements here is the Tokens type, through the alias at the top.
        /// </summary>
        List<SiteEntitlements> SiteEntitlements { get; set; }

        List<RingfenceRuleContract> RingfenceRules { set; }

        SessionDetailsContract SessionDetails { get; set; }
        AppSettings AppSettings { get; set; }
        /// <summary>
        /// ClientType is read-only and uses the DeviceClaims enum.
        /// </summary>
        ClientType ClientType { get; }
        AppShortcutStore AppShortcutStore { get; set; }
    }
}
