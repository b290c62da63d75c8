/*
 * Runs an external program synchronously and returns what it wrote to standard output.
 * ExecuteShell picks /bin/sh -c, or cmd.exe /C on Windows, to run a command string.
 */
using System;
using System.Diagnostics;
using Shared.Debug;

namespace Shared.Utility
{
    public static class ConsoleExecutor
    {
        /// <summary>
        ///     Execute console script, it will hang until finish and return the script return.
        /// </summary>
        /// <returns>
        ///     Return the standard output
        /// </returns>
        public static string Execute(string shellExecutor, string arguments)
        {
            var startInfo = new ProcessStartInfo(shellExecutor, arguments)
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            using var proc = new Process { StartInfo = startInfo };
            proc.Start();

            // ReadToEnd blocks until the process closes its output; trailing newline characters
            // are then stripped in any combination, e.g. "ok\n" becomes "ok". Standard error is
            // not redirected.
            return proc.StandardOutput.ReadToEnd().TrimEnd(Environment.NewLine.ToCharArray());
        }

        public static string ExecuteShell(string arguments)
        {
            var shellExecutor = "/bin/sh";
            var commandOption = "-c";
            if (PlatformInformation.DetectOs() == Shared.Debug.OperatingSystem.Windows)
            {
                shellExecutor = "cmd.exe";
                commandOption = "/C";
            }
            
            // The whole command goes inside double quotes after the option, e.g. "ls -l" becomes
            // -c "ls -l".
            return Execute(shellExecutor, $"{commandOption} \"{arguments}\"");
        }
    }
}
