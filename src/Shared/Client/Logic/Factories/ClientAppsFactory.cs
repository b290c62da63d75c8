/*
 * Builds ClientAppLogic instances. Every instance shares the one ActionCenter given at
 * construction, while each call supplies its own app-sources provider and user-action interaction
 * provider.
 */
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic
{
    public class ClientAppsFactory 
    {
        private readonly ActionCenter _actionCenter;

        public ClientAppsFactory(ActionCenter actionCenter)
        {
            _actionCenter = actionCenter;
        }
        
        public ClientAppLogic Create(
            IClientAppSourcesProvider appSourcesProvider,
            IUserActionInteractionProvider userActionInteractionProvider)
        {
            return new ClientAppLogic(appSourcesProvider, userActionInteractionProvider, _actionCenter);
        }
    }
}
