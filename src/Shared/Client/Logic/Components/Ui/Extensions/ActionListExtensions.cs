/*
 * Picks actions of one kind out of a mixed action list, keeping their list order.
 */
namespace Shared.Client.Logic.Components.Ui.Extensions
{
    using System.Collections.Generic;
    using System.Linq;
    using ProviderActions;
    using ProviderActions.Types;

    public static class ActionListExtensions
    {
        public static IViewAction FindFirstViewAction(this List<IAction> actions)
        {
            // A null list gives null instead of throwing.
            return actions?.OfType<IViewAction>().FirstOrDefault();
        }

        public static List<IUserAction> GetUserActions(this List<IAction> actions)
        {
            // Unlike FindFirstViewAction, this needs a non-null list, because OfType throws on a
            // null source.
            return actions.OfType<IUserAction>().ToList();
        }
    }
}
