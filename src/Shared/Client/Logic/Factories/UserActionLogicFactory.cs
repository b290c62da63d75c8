/*
 * Creates a UserActionLifeCycleLogic for each identity provider. Every instance is wired to the
 * same action center, remedy-action handler, untrusted-claims handler, provider-handler factory
 * and FIDO2 communication captured at construction.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic
{
    public class UserActionLogicFactory
    {
        private readonly ActionCenter _actionCenter;
        /// <summary>
        /// LogicFactory passes its ControllerApi here, so remedy actions go through the same
        /// controller API instance that the other factories use.
        /// </summary>
        private readonly IRemedyActionHandler _actionHandler;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IFIDO2Communication _fido2Communication;

        public UserActionLogicFactory(ActionCenter actionCenter, IRemedyActionHandler actionHandler,
            UntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory,
            IFIDO2Communication fido2Communication)
        {
            _actionCenter = actionCenter;
            _actionHandler = actionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// Only the identity provider varies between calls. ControllerLogicFactory.Create takes the
        /// result as its life-cycle logic.
        /// </summary>
        public UserActionLifeCycleLogic Create(IdentityProvider identityProvider)
        {
            return new UserActionLifeCycleLogic(identityProvider, _actionCenter, _actionHandler, _untrustedClaimsHandler, _providerHandlerFactory, _fido2Communication);
        }
    }
}
