/*
 * IConsumable reporting an unsupported shortcut, recording only its source string.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    public class UnsupportedShortcutConsumable : IConsumable
    {
        public string Source { get; }
        public UnsupportedShortcutConsumable(string source)
        {
            Source = source;
        }
    }
}
