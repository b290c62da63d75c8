/*
 * Builds the handler for an identity provider by letting the provider pick its own handler type
 * through CreateHandler(this). AutoSaml is false when AppSettings is null.
 */
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    public class ProviderHandlerFactory
    {
        private readonly ActionCenter _actionCenter;

        public ProviderHandlerFactory(ActionCenter actionCenter)
        {
            _actionCenter = actionCenter;
        }

        public bool AutoSaml => _actionCenter.AppSettings?.AutoSaml ?? false;

        public ProviderHandler CreateProviderHandler(IdentityProvider provider)
        {
            return provider.CreateHandler(this);
        }
    }
}
