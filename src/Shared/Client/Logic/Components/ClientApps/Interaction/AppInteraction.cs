/*
 * Drives the remedy steps of one client app: each active, unused remedy is offered once, in list
 * order, as a full-screen user interaction. The app is read again from the store fetcher on every
 * query, so the current remedies, URI and blocked state are seen at each step. Used remedies are
 * remembered by action identifier for the life of the instance. Dispose removes the interaction
 * currently shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Remedies;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction {
    public class AppInteraction : IDisposable {
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly ClientAppStoreFetcher _clientAppStoreFetcher;
        /// <summary>
        /// Keys are remedy action identifiers; only presence matters, as the value is always true.
        /// </summary>
        private readonly Dictionary<string, bool> _usedRemedies;
        private readonly string _displayName;

        public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider,
            ClientAppStoreFetcher clientAppStoreFetcher,
            string displayName) {
            _userActionInteractionProvider = userActionInteractionProvider;
            _clientAppStoreFetcher = clientAppStoreFetcher;
            _usedRemedies = new Dictionary<string, bool>();
            _displayName = displayName;
        }

        public void Dispose() {
            _userActionInteractionProvider.TryRemoveExisting();
        }

        public string GetAppUri() {
            return _clientAppStoreFetcher.GetClientApp().Data.Uri;
        }

        public string GetAppDisplayName() {
            return _clientAppStoreFetcher.GetClientApp().DisplayName;
        } 

        public bool InteractionsExists() {
            return GetAvailableUserActions().Any();
        }

        public bool InteractionBlocked() {
            return _clientAppStoreFetcher.GetClientApp().IsBlocked();
        }

        /// <summary>
        /// Takes the first remaining remedy; First throws InvalidOperationException when none
        /// remain, so callers check InteractionsExists beforehand.
        /// </summary>
        public void PrepareNextInteraction(IUserActionEndListener userActionEndListener) {
            var availableUserActions = GetAvailableUserActions();
            SetupUserActionAppInteraction(availableUserActions.First(), userActionEndListener);
        }

        private void SetupUserActionAppInteraction(ClientAppRemedy clientAppRemedy,
            IUserActionEndListener userActionEndListener) {
            Log.Info("Triggering Remedy Action " + clientAppRemedy.Type + " for the App Shortcut.");

            var consumable = RemedyCreation.CreateConsumable(clientAppRemedy);
            _userActionInteractionProvider.CreateUserInteraction(consumable, userActionEndListener,
                new ConsumableProperties {
                    ShowFullscreen = true,
                    DisplayName = _displayName
                });
            // Remedies sharing an action identifier count as one, so only the first of them is
            // ever shown.
            _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);
        }

        private IEnumerable<ClientAppRemedy> GetAvailableUserActions() {
            return _clientAppStoreFetcher.GetClientApp().Remedies
                .Where(remedy =>
                    remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier)).ToList();
        }
    }
}
