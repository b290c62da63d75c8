/*
 * Hands a downloaded installer to the system's opener. The settings' installer folder is passed to
 * the base class, OnDownloadComplete records the file path, and StartUpdating opens that file and
 * clears the pending-update flag.
 */
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Utility;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Starts a downloaded client update with the system's handler for the installer.
    /// </summary>
    public class OpenInstallerVersionUpdateLogic : VersionUpdateLogic
    {
        /// <summary>
        /// Null until OnDownloadComplete runs, so StartUpdating depends on a download having
        /// finished.
        /// </summary>
        private string _installerPath;

        public OpenInstallerVersionUpdateLogic(ISettingsManager settingsManager)
            : base(settingsManager, settingsManager.InstallerDownloadTemporaryPath)
        {
        }

        protected override void OnDownloadComplete(string filePath)
        {
            _installerPath = filePath;
        }

        public override bool StartUpdating(out ErrorMessage errorMessage)
        {
            errorMessage = null;
            try
            {
                Log.Info($"Starting the client update '{_installerPath}'.");
                ProcessExecution.OpenUrl(_installerPath);
                // Cleared only after the opener returned without throwing, so a start that fails
                // leaves the update pending.
                SettingsManager.HasPendingVersionUpdate = false;
                return true;
            }
            catch (ErrorMessageException e)
            {
                // Only ErrorMessageException becomes a false result carrying its message; other
                // exceptions reach the caller.
                errorMessage = e.ErrorMessage;
                return false;
            }
        }
    }
}
