/*
 * Raises OnTrigger once when the system has been idle for at least the controller's inactivity
 * timeout. Process is polled with the current time, and it checks idle time only after a Timeout
 * built with 5 has expired. A timeout of zero or less turns the check off.
 */
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientIdle
{
    public class ClientIdleLogic : IClientIdleLogic
    {
        public event TriggerDelegate OnTrigger;

        private readonly ControllerApi _controllerApi;
        private readonly ISystemInformationProvider _systemInformationProvider;
        private readonly Timeout _idleTimeout = new Timeout(5, Timeout.Behavior.Normal);
        private bool _triggerSent;

        public ClientIdleLogic(ControllerApi controllerApi, ISystemInformationProvider systemInformationProvider)
        {
            _controllerApi = controllerApi;
            _systemInformationProvider = systemInformationProvider;
        }

        public void Process(Time currentTime)
        {
            if (_controllerApi.InactivityTimeoutMinutes <= 0 || !_idleTimeout.HasTimedOut(currentTime))
            {
                return;
            }

            // The minutes are converted to seconds before the comparison, so 10 minutes gives 600.
            // _triggerSent is never reset, so each instance fires OnTrigger at most once.
            if (_systemInformationProvider.SystemIdleTime >= (_controllerApi.InactivityTimeoutMinutes * 60) && !_triggerSent)
            {
                _triggerSent = true;
                OnTrigger?.Invoke();
            }
        }
    }
}
