/*
 * A notice with a fresh Guid id and no message; the shortcut source goes in as the base's third
 * argument.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    using System;

    public class UnsupportedShortcutAction : UserAction
    {
        public UnsupportedShortcutAction(string source) : base(Guid.NewGuid().ToString(), null, source)
        {
        }

        public override string Type => "unsupportedShortcut";
    }
}
