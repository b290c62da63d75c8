/*
 * Asks the user for a reason when a RemedyReason arrives and stores the answer as a claim. The
 * action keeps the remedy's claim suffix, so Process can hand the reason and suffix to the
 * untrusted-claims handler and then show the success check.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class ReasonRemedyHandler : UserActionLifeCycleHandler
    {
        private readonly IUntrustedClaimsHandler _claimsHandler;

        public ReasonRemedyHandler(UserActionLifeCycleLogic logic, IUntrustedClaimsHandler claimsHandler) : base(logic)
        {
            _claimsHandler = claimsHandler;
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is RemedyReason reasonConsumable))
            {
                return;
            }

            var remedyProperties = reasonConsumable.RemedyProperties;

            var userAction = new ReasonAction(reasonConsumable.ActionIdentifier, remedyProperties.ClaimSuffix, reasonConsumable.Message,
                remedyProperties.DisplayName);
            RequestAction(userAction, props);
        }

        public override void Process(IUserAction action)
        {
            if (!(action is ReasonAction reasonAction))
            {
                return;
            }

            // A null or empty reason sends the action back for input with no error message and
            // adds no claim.
            if (string.IsNullOrEmpty(reasonAction.Reason))
            {
                Logic.RequestNewInput(reasonAction);
                return;
            }

            // The claim is added before feedback; ShowSuccessfulFeedback then removes the action
            // after its delay.
            _claimsHandler.AddReasonClaim(reasonAction.ClaimsSuffix, reasonAction.Reason);
            ShowSuccessfulFeedback(action);
        }
    }
}
