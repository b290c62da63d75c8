/*
 * Maintains a single update-notice action fed by repeated update results. The first Complete
 * result creates the action and keeps the delegate that starts updating; later results adjust the
 * same action's link and downloading state. When the user submits, Process clears the informed
 * flag and calls the stored delegate. If starting the update fails, the notice is restored with an
 * error.
 */
using System;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UpdateClientHandler : UserActionLifeCycleHandler
    {
        private StartUpdatingDelegate _startUpdating;
        private NewClientUpdateAction _updateClientAction;

        public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is UpdateClientConsumable updateClientConsumable))
            {
                return;
            }

            var updateResult = updateClientConsumable.UpdateResult;
            switch (updateResult.State)
            {
                // Only the first Complete result creates the action and captures
                // StartUpdateAction; later ones never replace the delegate.
                case UpdateClientState.Complete when _updateClientAction == null:
                    _startUpdating = updateResult.StartUpdateAction;
                    _updateClientAction = new NewClientUpdateAction
                    {
                        IsInformed = true,
                        UpdateLink = updateResult.UpdateLink,
                        RedHatSeven = updateResult.IsRedHatSeven
                    };
                    RequestAction(_updateClientAction, props);
                    break;
                case UpdateClientState.Complete:
                    // An empty link in a later result keeps the link and RedHatSeven value already
                    // stored on the action.
                    if (!string.IsNullOrEmpty(updateResult.UpdateLink))
                    {
                        _updateClientAction.UpdateLink = updateResult.UpdateLink;
                        _updateClientAction.RedHatSeven = updateResult.IsRedHatSeven;
                    }
                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);
                    break;
                // Downloading and Error only change an existing action; before the first Complete
                // they fall to the default branch and are only logged.
                case UpdateClientState.Downloading when _updateClientAction != null:
                    _updateClientAction.IsDownloading = true;
                    Logic.RequestNewInput(_updateClientAction);
                    break;
                case UpdateClientState.Error when _updateClientAction != null:
                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);
                    break;
                default:
                    Log.Debug("Unhandled update state: '" + Enum.GetName(typeof(UpdateClientState), updateResult.State) + "'");
                    break;
            }
        }

        public override void Process(IUserAction action)
        {
            if (!(action is NewClientUpdateAction))
            {
                return;
            }

            // Pushed before the delegate runs, so the notice leaves its informed state while
            // updating starts.
            _updateClientAction.IsInformed = false;
            Logic.RequestNewInput(_updateClientAction);

            if (_startUpdating(out var errorMessage))
            {
                return;
            }

            // When the delegate reports failure, its error is shown and the notice returns to
            // informed and not downloading.
            _updateClientAction.ErrorMessage = errorMessage;
            _updateClientAction.IsInformed = true;
            _updateClientAction.IsDownloading = false;
            Logic.RequestNewInput(_updateClientAction);
        }
    }
}
