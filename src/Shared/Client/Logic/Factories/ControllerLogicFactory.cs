/*
 * Creates a ControllerLogic for each login. It combines the service flag, controller API, token
 * provider and certificate provider fixed at construction with the controller URL and identity
 * provider read from the LoginData passed in.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class ControllerLogicFactory 
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;

        public ControllerLogicFactory(bool isService, ControllerApi controllerApi, ITokenProvider tokenProvider, ICertificateProvider certificateProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
        }

        /// <summary>
        /// loginData must not be null, because its members are read directly. The given life-cycle
        /// logic is passed through unchanged.
        /// </summary>
        public ControllerLogic Create(LoginData loginData, UserActionLifeCycleLogic userActionLifeCycleLogic)
        {
            return new ControllerLogic(_isService, loginData.ControllerUrl, loginData.IdentityProvider,
                _controllerApi, userActionLifeCycleLogic, _tokenProvider, _certificateProvider);
        }
    }
}
