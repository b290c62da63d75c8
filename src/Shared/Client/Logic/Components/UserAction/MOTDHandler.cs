/*
 * Turns a message-of-the-day consumable into a MotdAction and requests it. Processing that action
 * removes the request again.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class MOTDHandler : UserActionLifeCycleHandler
    {
        public MOTDHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is MotdConsumable motd))
            {
                return;
            }

            // Properties the caller supplies win, and the consumable's own ShowFullscreen flag is
            // then ignored. The flag is used only when props is null.
            RequestAction(new MotdAction(motd.Message), props ?? new ConsumableProperties { ShowFullscreen = motd.ShowFullscreen });
        }

        public override void Process(IUserAction action)
        {
            if (action is MotdAction)
            {
                Logic.RemoveRequest(action);
            }
        }
    }
}
