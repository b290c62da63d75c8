/*
 * Turns a display-message remedy into a DisplayMessageAction and requests it through the shared
 * user-action logic. Once that action comes back to Process, its request is removed, so the
 * message is shown until the user handles it once.
 */
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class DisplayMessageRemedyHandler : UserActionLifeCycleHandler
    {
        public DisplayMessageRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            // Other consumables are ignored, so this handler can sit alongside others that each
            // pick their own type.
            if (!(action is RemedyDisplayMessage displayMessage))
            {
                return;
            }

            // The remedy's identifier becomes the action id, which keeps the shown action tied to
            // the remedy that caused it.
            RequestAction(new DisplayMessageAction(displayMessage.ActionIdentifier, displayMessage.Message), props);
        }

        public override void Process(IUserAction action)
        {
            if (action is DisplayMessageAction)
            {
                // No answer is needed from the user, so processing the action only withdraws its
                // request.
                Logic.RemoveRequest(action);
            }
        }
    }
}
