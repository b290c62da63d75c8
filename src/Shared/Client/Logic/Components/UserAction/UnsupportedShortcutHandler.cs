/*
 * Shows a notice naming the source of an unsupported shortcut. The notice is removed either when
 * the user processes it or when the action is deactivated.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction;

public class UnsupportedShortcutHandler : UserActionLifeCycleHandler
{
    public UnsupportedShortcutHandler(UserActionLifeCycleLogic logic) : base(logic)
    {
    }

    public override void Consume(IConsumable action, ConsumableProperties props)
    {
        if (action is not UnsupportedShortcutConsumable unsupportedShortcutConsumable)
        {
            return;
        }

        var userAction = new UnsupportedShortcutAction(unsupportedShortcutConsumable.Source);
        // Deactivating the notice removes its request directly, without a round trip through the
        // processing queue.
        userAction.OnDeactivate += () => Logic.RemoveRequest(userAction);
        RequestAction(userAction, props);
    }
    public override void Process(IUserAction action)
    {
        if (action is UnsupportedShortcutAction)
        {
            Logic.RemoveRequest(action);
        }
    }

}
