/*
 * Base for launching scripts by file extension: a subclass builds the ProcessStartInfo for a path
 * and its arguments, and may override the empty hooks for before and after process start.
 */
using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations
{
    public abstract class ScriptExtensionHandler
    {
        public readonly string Extension;

        protected ScriptExtensionHandler(string extension)
        {
            Extension = extension;
        }

        public virtual void BeforeProcessStart()
        {
        }

        public virtual void AfterProcessStart()
        {
        }

        public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
    }
}
