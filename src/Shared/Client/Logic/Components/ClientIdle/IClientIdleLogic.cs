/*
 * Idle logic is driven by Process with the current Time. OnTrigger carries no data.
 */
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.ClientIdle
{
    public delegate void TriggerDelegate();

    public interface IClientIdleLogic
    {
        event TriggerDelegate OnTrigger;
        void Process(Time currentTime);
    }
}
