using System.Collections.Generic;
using System.IO;
using Shared.Client.DeviceClaims.Implementations;

namespace Shared.Client.App.Interfaces
{
    /// <summary>
    /// Saves device scripts executable by their owner only, so they run directly.
    /// </summary>
    public class ExecutableDeviceScriptHandler : DeviceScriptHandler
    {
        public ExecutableDeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
            : base(settingsManager, extensionHandlers)
        {
        }

        protected override void SetFilePermissions(string filePath)
        {
            // Mode 700: the owner may read, write and run the script; group and others get no
            // access.
            File.SetUnixFileMode(filePath, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }
    }
}
