/*
 * Builds the set of client apps from site entitlement tokens and app source providers, and passes
 * user presses and cancels on to an interaction handler. The constructor creates one
 * ClientAppStore and gives it to both the synchronizer and the interaction handler, so apps stored
 * from entitlements or synchronized from sources are the same apps that interactions look up.
 * Trigger, cancel and entitlement-update events from the ActionCenter drive the handlers. The
 * owner calls Process repeatedly to synchronize apps and then interactions. Dispose removes the
 * three event subscriptions.
 */
using Shared.Client.Logic.Components.ClientApps.Interaction;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Shared.Client.Logic.Components.ClientApps
{
    /// <summary>
    ///   Calculates the currently displayed clientApps from profile and users actions
    /// </summary>
    public class ClientAppLogic : IDisposable
    {
        private readonly IClientAppSourcesProvider _appSourcesProvider;
        private readonly ActionCenter _actionCenter;
        private readonly ClientAppSynchronizer _clientAppSynchronizer;
        private readonly AppInteractionHandler _appInteractionHandler;

        public ClientAppLogic(
            IClientAppSourcesProvider appSourcesProvider,
            IUserActionInteractionProvider userActionInteractionProvider,
            ActionCenter actionCenter)
        {
            _appSourcesProvider = appSourcesProvider;
            _actionCenter = actionCenter;
            // The synchronizer and the interaction handler both receive this one store instance,
            // so they read and write the same app set.
            var clientAppStore = new ClientAppStore();
            _clientAppSynchronizer = new ClientAppSynchronizer(clientAppStore, _actionCenter);
            _appInteractionHandler = new AppInteractionHandler(clientAppStore, userActionInteractionProvider, actionCenter);

            // These subscriptions are removed only in Dispose; until then the ActionCenter keeps a
            // reference to this object through the handlers.
            _actionCenter.OnAppTriggered += HandleOnAppTriggered;
            _actionCenter.OnAppCanceled += HandleOnAppCanceled;
            _actionCenter.OnEntitlementTokenUpdated += HandleOnEntitlementTokenUpdated;
        }

        public void Dispose()
        {
            _actionCenter.OnAppTriggered -= HandleOnAppTriggered;
            _actionCenter.OnAppCanceled -= HandleOnAppCanceled;
            _actionCenter.OnEntitlementTokenUpdated -= HandleOnEntitlementTokenUpdated;
        }

        private void HandleOnAppTriggered(string id)
        {
            try
            {
                // Only InvalidDataException is caught and logged here; any other exception from
                // the handler propagates back to the code that raised the event.
                _appInteractionHandler.HandleAppPressed(id);
            }
            catch (InvalidDataException e)
            {
                Log.Error("Could not parse incoming app interaction '" + e.Message + "' and id '" + id + "'");
            }
        }

        private void HandleOnAppCanceled()
        {
            _appInteractionHandler.HandleAppCanceled();
        }

        private void HandleOnEntitlementTokenUpdated()
        {
            // Each update passes every site's entitlements from the ActionCenter, not only the
            // site that changed.
            ParseEntitlementToken(_actionCenter.SiteEntitlements);
        }

        /// <summary>
        ///   Parse the incoming entitlement token of every site to store all apps that were not added already.
        /// </summary>
        public void ParseEntitlementToken(IEnumerable<SiteEntitlements> entitlementTokens)
        {
            _clientAppSynchronizer.StoreInitialList(entitlementTokens);
        }

        /// <summary>
        ///   Process all available apps and remove all that were disposed by users.
        /// </summary>
        public void Process()
        {
            // Null entries in the provider list are dropped before synchronizing.
            IEnumerable<IClientAppSourceProvider> clientAppSourceProviders = _appSourcesProvider.ClientAppSourceProviders.Where(provider => provider != null);
            _clientAppSynchronizer.SynchronizeApps(clientAppSourceProviders);
            // Interactions are synchronized after the apps, so they work against the app set that
            // was just updated.
            _appInteractionHandler.SynchronizeInteractions();
        }
    }
}
