/*
 * Base class for handlers that turn consumables into user actions and act on submitted ones.
 * RequestAction skips a new action whose id is already in use. Otherwise it wires the action so
 * received input goes to the logic's processing queue, and Done or a cancel releases the id.
 * Subclasses override Consume and Process and finish through ShowSuccessfulFeedback or
 * RemoveCancelledAction.
 */
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public abstract class UserActionLifeCycleHandler
    {
        protected readonly UserActionLifeCycleLogic Logic;

        protected UserActionLifeCycleHandler(UserActionLifeCycleLogic logic)
        {
            Logic = logic;
        }

        public virtual void Consume(IConsumable action, ConsumableProperties props)
        {
        }

        public virtual void Process(IUserAction action)
        {
        }

        private void UpdateConsumableProps(IUserAction action, ConsumableProperties props)
        {
            // Null properties leave the action unchanged and push nothing here.
            if (props == null)
            {
                return;
            }

            action.ShowFullscreen = props.ShowFullscreen;
            action.Source = props.DisplayName;
            Logic.RequestNewInput(action);

            // ShowFullscreen is true for one push only and then cleared, so later pushes of the
            // same action carry false.
            if (!props.ShowFullscreen)
            {
                return;
            }

            action.ShowFullscreen = false;
            Logic.RequestNewInput(action);
        }

        protected void RequestAction(IUserAction action, ConsumableProperties props)
        {
            // When the id already maps to an action, that existing action gets the new properties
            // and the new action is dropped without being wired.
            if (!Logic.LockActionIdentifier(action.Id, out var existingUserAction))
            {
                UpdateConsumableProps(existingUserAction, props);
                return;
            }

            UpdateConsumableProps(action, props);
            action.OnStateUpdated += () =>
            {
                var actionState = action.State;
                if (actionState == ActionState.UserInputReceived)
                {
                    action.Processing = true;
                    Logic.EnqueueAction(action);
                }

                if (actionState == ActionState.Done)
                {
                    Logic.ReleaseActionIdentifier(action);
                }
            };

            action.OnCancel += () =>
            {
                RemoveCancelledAction(action);
            };

            InitiateAction(action);
        }

        protected virtual void InitiateAction(IUserAction action)
        {
            Logic.RequestNewInput(action);
        }

        protected void RemoveCancelledAction(IUserAction action)
        {
            // Inserts spaces at word breaks in the type name; for example, ReasonAction becomes
            // "Reason Action" and OTPAction becomes "OTP Action".
            var actionName = Regex.Replace(action.GetType().Name, "([a-z](?=[A-Z])|[A-Z](?=[A-Z][a-z]))", "$1 ");

            Log.Info($"{actionName} with message '{action.Message}' has been cancelled by the user.");
            Logic.RemoveRequest(action);

            Logic.ReleaseActionIdentifier(action);
        }

        protected void ShowSuccessfulFeedback(IUserAction action)
        {
            action.ShowSuccessfulCheck = true;
            Logic.RequestNewInput(action);
            // After 2000 ms, on the thread pool, the action is removed and its id released, so the
            // check stays visible for that delay.
            Task.Delay(2000).ContinueWith((task) =>
            {
                Logic.RemoveRequest(action);
                Logic.ReleaseActionIdentifier(action);
            }, TaskScheduler.Default);
        }
    }
}
