/*
 * Shows a password-expiration notice for each PasswordWarningConsumable, built from its message
 * and expiry date. Processing the notice only removes its request; it is never validated or shown
 * as succeeded.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordWarningRemedyHandler : UserActionLifeCycleHandler
    {
        public PasswordWarningRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable blueprint, ConsumableProperties props)
        {
            if (!(blueprint is PasswordWarningConsumable passwordWarningConsumable))
            {
                return;
            }

            var userAction = new PasswordExpirationAction(passwordWarningConsumable.Message, passwordWarningConsumable.Expires);
            RequestAction(userAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (action is PasswordExpirationAction)
            {
                // Acknowledging the notice is its only outcome, so the request is simply removed.
                Logic.RemoveRequest(action);
            }
        }
    }
}
