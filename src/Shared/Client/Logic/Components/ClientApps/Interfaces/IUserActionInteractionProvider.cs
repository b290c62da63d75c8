/*
 * Creates a user interaction from a consumable and its properties. The IUserActionEndListener is
 * passed along so UserActionFinished can be invoked on it. TryRemoveExisting takes no arguments.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Interfaces
{
    public interface IUserActionEndListener
    {
        void UserActionFinished();
    }

    public interface IUserActionInteractionProvider
    {
        void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props);
        void TryRemoveExisting();
    }
}
