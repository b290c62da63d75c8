using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    /// <summary>
    ///   This is for non-logonly mode that does not need inactivity logic.
    /// </summary>
    public class NullClientIdleLogic : IClientIdleLogic
    {
        public event TriggerDelegate OnTrigger;

        /// <summary>
        /// Does nothing, so this implementation never raises OnTrigger from Process.
        /// </summary>
        public void Process(Time currentTime)
        {

        }

        private void Dummy()
        {
            OnTrigger?.Invoke();
        }
    }
}
