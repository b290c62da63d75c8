/*
 * Launches external processes. OpenUrl hands a URL to the operating system's default handler.
 * RunProcessAndGetOutput runs a program with redirected output, waits up to a timeout, and returns
 * trimmed standard output or null. Output and error lines are gathered asynchronously into string
 * builders. Meanwhile a separate thread waits for exit and signals an event that the caller waits
 * on with the timeout.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Threading;
using Shared.Debug;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Utility
{
    public static class ProcessExecution
    {
        public static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch (Win32Exception e)
            {
                Log.Error("Something went wrong when launching URL '" + url + "' with message '" + e.Message + "'");
                // Only Win32Exception becomes an ErrorMessageException; any other exception
                // propagates unchanged.
                throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
            }
        }

        /// <summary>
        /// A supplied processInfo is modified in place, with its redirection and shell flags
        /// overwritten; path and args then serve only in log messages.
        /// </summary>
        public static string RunProcessAndGetOutput(string path, string args, ProcessStartInfo processInfo = null, int timeout = 5000, Action beforeStart = null, Action afterStart = null)
        {
            if (processInfo == null)
                processInfo = new ProcessStartInfo(path, args);
            processInfo.RedirectStandardOutput = true;
            processInfo.RedirectStandardError = true;
            processInfo.UseShellExecute = false;
            processInfo.CreateNoWindow = true;

            var stdout = new StringBuilder();
            var stderr = new StringBuilder();
            var process = new Process { StartInfo = processInfo };
            process.OutputDataReceived += (sender, e) =>
            {
                // At end of stream Data is null and adds an empty line, which the final Trim
                // removes.
                stdout.AppendLine(e.Data);
            };
            process.ErrorDataReceived += (sender, e) =>
            {
                stderr.AppendLine(e.Data);
            };

            try
            {
                beforeStart?.Invoke();
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
            }
            finally
            {
                // afterStart runs even if beforeStart or Start throws; the exception still
                // propagates after it.
                afterStart?.Invoke();
            }

            var exitEvent = new ManualResetEvent(false);
            var joiningThread = new System.Threading.Thread(() =>
            {
                // WaitForExit without a timeout also waits for the asynchronous output readers to
                // finish, so stdout is complete once the event is set.
                process.WaitForExit();
                exitEvent.Set();
            });

            joiningThread.Start();
            // timeout is in milliseconds, 5000 by default.
            if (exitEvent.WaitOne(timeout))
            {
                var result = stdout.ToString().Trim();
                Log.Info($"'{path} {args}' finished with return code {process.ExitCode}. " +
                    "stdout: \"" + result.Replace(Environment.NewLine, "\\n").Trim() + "\", " +
                    "stderr: \"" + stderr.ToString().Trim() + "\"");
                process.Dispose();
                exitEvent.Dispose();
                return result;
            }

            Log.Warn($"Process '{path} {args}' took longer than the timeout of {timeout} milliseconds. Killing it.");
            // After the kill the method returns null, so callers cannot tell a timeout from other
            // null results by value alone.
            process.Kill();
            return null;
        }
    }
}
