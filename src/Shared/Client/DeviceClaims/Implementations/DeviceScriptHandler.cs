/*
 * Keeps device scripts in the settings' scripts folder and runs them. CheckScripts compares each
 * local copy with its checksum and splits scripts into those that need a download and those
 * already current. SaveScriptsAsync writes the downloaded files once the download task finishes.
 * RunDeviceScriptAsync waits for a script's path task and then starts the process, using a handler
 * registered for the file extension when one exists. Every file location is ScriptsPath joined
 * with the script's Filename.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility;

namespace Shared.Client.DeviceClaims.Implementations
{
    public class DeviceScriptHandler : IDeviceScriptHandler
    {
        private readonly ISettingsManager _settingsManager;
        /// <summary>
        /// Keyed by each handler's Extension. RunDeviceScriptAsync looks up the lowercased
        /// extension with its dot, as Path.GetExtension returns it, e.g. ".ps1".
        /// </summary>
        private readonly Dictionary<string, ScriptExtensionHandler> _extensionHandlers;

        public DeviceScriptHandler(ISettingsManager settingsManager, List<ScriptExtensionHandler> extensionHandlers = null)
        {
            _settingsManager = settingsManager;
            _extensionHandlers = new Dictionary<string, ScriptExtensionHandler>();
            foreach (var extensionHandler in extensionHandlers ?? new List<ScriptExtensionHandler>())
            {
                // Dictionary.Add throws on a second handler with the same extension, so duplicates
                // make construction fail.
                _extensionHandlers.Add(extensionHandler.Extension, extensionHandler);
            }
        }

        /// <summary>
        /// Both dictionaries map a script Name to its full path. A duplicate Name in the checksum
        /// list throws on Add.
        /// </summary>
        public Dictionary<string, string> CheckScripts(List<DeviceScriptChecksumContract> scriptChecksums, out Dictionary<string, string> scriptsAlreadyExist)
        {
            var result = new Dictionary<string, string>();
            scriptsAlreadyExist = new Dictionary<string, string>();

            foreach (var deviceScriptChecksum in scriptChecksums)
            {

                var filePath = Path.Combine(_settingsManager.ScriptsPath, deviceScriptChecksum.Filename);
                if (File.Exists(filePath))
                {
                    // The SHA-256 checksum is used when it is present; otherwise the Checksum
                    // field is checked with MD5.
                    var checksumString = !string.IsNullOrEmpty(deviceScriptChecksum.ChecksumSha256)
                        ? deviceScriptChecksum.ChecksumSha256
                        : deviceScriptChecksum.Checksum;
                    HashAlgorithm hashAlgorithm;
                    // check md5
                    if (string.IsNullOrEmpty(deviceScriptChecksum.ChecksumSha256))
                    {
                        hashAlgorithm = MD5.Create();
                    }
                    else
                    {
                        hashAlgorithm = SHA256.Create();
                    }

                    if (CalculateHashAndCompare(filePath, hashAlgorithm, checksumString))
                        scriptsAlreadyExist.Add(deviceScriptChecksum.Name, filePath);
                    else
                        result.Add(deviceScriptChecksum.Name, filePath);
                }
                else
                {
                    // A script with no local file always needs downloading.
                    result.Add(deviceScriptChecksum.Name, filePath);
                }
            }

            return result;
        }

        private static bool CalculateHashAndCompare(string filePath, HashAlgorithm algorithm, string scriptChecksum)
        {
            // Takes ownership of the algorithm and disposes of it after this single use.
            using (algorithm)
            {
                using (var file = File.OpenRead(filePath))
                {
                    // Turns the hex checksum into bytes two characters at a time: "ab01" gives
                    // {0xAB, 0x01}. An even-length hex string is expected, in either letter case.
                    var checksum = Enumerable.Range(0, scriptChecksum.Length)
                        .Where(x => x % 2 == 0)
                        .Select(x => Convert.ToByte(scriptChecksum.Substring(x, 2), 16))
                        .ToArray();

                    var hash = algorithm.ComputeHash(file);
                    return hash.SequenceEqual(checksum);
                }
            }
        }

        public Task SaveScriptsAsync(Task<List<DeviceScriptFileContract>> downloadTask)
        {
            return downloadTask.ContinueWith(task =>
            {
                try
                {
                    // task.Result rethrows a failed download wrapped in AggregateException. That
                    // type derives from Exception, not SystemException, so it skips both logging
                    // handlers, but every exception still faults the returned task.
                    foreach (var deviceScript in task.Result ?? new List<DeviceScriptFileContract>())
                    {
                        var filePath = Path.Combine(_settingsManager.ScriptsPath, deviceScript.Filename);
                        Log.Info($"Saving device script to '{filePath}'.");
                        // Creates missing folders, so a Filename that contains subfolders can
                        // still be written.
                        var dir = Directory.GetParent(filePath);
                        if(!dir.Exists)
                        {
                            dir.Create();
                        }
                        File.WriteAllBytes(filePath, deviceScript.File);
                        SetFilePermissions(filePath);
                    }
                }
                catch (IOException ex)
                {
                    Log.Warn("Error during saving scripts. " + ex.Message);
                    throw;
                }
                catch (SystemException ex)
                {
                    Log.Warn("Error during saving scripts. " + ex.Message);
                    throw;
                }
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// No-op hook called after each file is written; a derived handler can override it.
        /// </summary>
        protected virtual void SetFilePermissions(string filePath)
        {
        }

        public Task<string> RunDeviceScriptAsync(Task<string> scriptDownloadTask, string args, int timeout)
        {
            return scriptDownloadTask.ContinueWith((task, _) =>
            {
                try
                {
                    // Result waits for the path task. If that task faulted or was canceled, Result
                    // throws AggregateException, which is logged below as a download failure.
                    var filePath = scriptDownloadTask.Result;
                    if (!File.Exists(filePath))
                    {
                        Log.Warn($"Script file '{filePath}' doesn't exist.");
                        return null;
                    }

                    var extension = Path.GetExtension(filePath)?.ToLower();
                    ScriptExtensionHandler extensionHandler = null;
                    ProcessStartInfo processStartInfo = null;
                    // With no matching handler, both locals stay null and the file path itself is
                    // handed to ProcessExecution. The before and after callbacks then do nothing.
                    if (extension != null && _extensionHandlers.ContainsKey(extension))
                    {
                        extensionHandler = _extensionHandlers[extension];
                        processStartInfo = extensionHandler.CreateProcessInfo(filePath, args);
                    }

                    return ProcessExecution.RunProcessAndGetOutput(filePath, args, processStartInfo, timeout, () => extensionHandler?.BeforeProcessStart(), () => extensionHandler?.AfterProcessStart());
                }
                catch (AggregateException ex)
                {
                    Log.Warn($"Script download failed. Reason: {ex.InnerException?.Message}");
                }
                catch (Exception e)
                {
                    Log.Error($"Unexpected error while running device script. {e}");
                }
                // Any failure yields null, so callers get no output instead of an exception.
                return null;
            }, CancellationToken.None, TaskScheduler.Default);
        }
    }
}
