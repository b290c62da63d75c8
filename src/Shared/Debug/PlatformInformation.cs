/*
 * Maps the running OS to Windows, Linux, MacOs or Unknown, and reports the runtime's OS
 * description and architecture as text.
 */
using System.Runtime.InteropServices;

namespace Shared.Debug
{
    public enum OperatingSystem
    {
        Windows,
        Linux,
        MacOs,
        Unknown
    }

    public static class PlatformInformation
    {
        public static OperatingSystem DetectOs()
        {
            // Checked in this order; a platform that matches none of the three gives Unknown.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return OperatingSystem.Windows;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return OperatingSystem.Linux;
            }
            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                return OperatingSystem.MacOs;
            }
            return OperatingSystem.Unknown;
        }

        public static string PrintOs()
        {
            return RuntimeInformation.OSDescription;
        }

        public static string PrintArchitectureType()
        {
            // The Architecture enum name, such as X64 or Arm64.
            return RuntimeInformation.OSArchitecture.ToString();
        }
    }
}
