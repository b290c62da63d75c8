/*
 * Chooses which idle logic the client gets. In service mode it returns a NullClientIdleLogic;
 * otherwise it returns a ClientIdleLogic wired to the controller API and system information
 * provider captured at construction.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;

namespace Shared.Client.Logic
{
    public class ClientIdleLogicFactory 
    {
        private readonly bool _isService;
        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;

        public ClientIdleLogicFactory(bool isService, ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _isService = isService;
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        /// <summary>
        /// Builds a new instance on every call. The service flag is fixed in the constructor, so
        /// every call on one factory returns the same kind of idle logic.
        /// </summary>
        public IClientIdleLogic Create()
        {
            // Null logic for service since we don't need it there.
            if (_isService)
                return new NullClientIdleLogic();

            return new ClientIdleLogic(_controllerApi, _systemInformationProvider);
        }
    }
}
