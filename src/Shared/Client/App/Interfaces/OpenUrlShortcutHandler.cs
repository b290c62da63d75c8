/*
 * Opens a shortcut URL with the system's opener and reports success as a bool, logging a warning
 * instead of throwing when opening fails.
 */
using System;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Opens app shortcuts with the desktop's URL handler.
    /// </summary>
    public class OpenUrlShortcutHandler : IShortcutHandler
    {
        public bool HandleUrl(string url)
        {
            try
            {
                ProcessExecution.OpenUrl(url);
                return true;
            }
            catch (Exception e)
            {
                // Every exception is caught, so a bad shortcut never breaks the caller, which only
                // gets false.
                Log.Warn($"Could not open '{url}': {e.Message}");
                return false;
            }
        }
    }
}
