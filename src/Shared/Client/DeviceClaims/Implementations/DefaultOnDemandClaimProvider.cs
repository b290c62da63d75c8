/*
 * Answers on-demand device queries about files and processes, and gives empty defaults for service
 * and registry queries. Each file method first passes its path through ResolvePath, which expands
 * a leading "~/" and %NAME% environment variables. The resolved file is then read through
 * FileInfo, FileVersionInfo or a SHA-512 hash. Process queries list running processes by name. The
 * service and registry members are virtual, so a derived provider can override them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims.Implementations {
    public class DefaultOnDemandClaimProvider : IOnDemandClaimProvider
    {
        /// <summary>
        /// Regex match evaluator. Environment.ExpandEnvironmentVariables leaves a %NAME% whose
        /// variable is undefined unchanged, so unknown tokens stay in the path.
        /// </summary>
        private static string ResolveEnvironmentVariable(Match match)
        {
            return Environment.ExpandEnvironmentVariables(match.Value);
        }

        private string ResolvePath(string path)
        {
            // Only the tilde is replaced and the slash is kept: "~/logs/a.txt" becomes the user
            // profile folder followed by "/logs/a.txt".
            if (path.StartsWith("~/", StringComparison.InvariantCulture) && path.Length >= 1)
            {
                path = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + path.Substring(1);
            }

            // Matches percent-delimited names made of letters, digits, underscores and spaces. For
            // example, "%TEMP%\x.log" has %TEMP% expanded and the rest kept.
            var regex = new Regex("(%[a-zA-Z0-9_ ]+%)");
            return regex.Replace(path, ResolveEnvironmentVariable);
        }

        private FileInfo ResolvedFileInfo(string filePath)
        {
            return new FileInfo(ResolvePath(filePath));
        }

        public long FileSize(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            if (fileInfo.Exists)
                return fileInfo.Length;
            // -1 marks a missing file, which keeps it apart from an existing empty file of length
            // 0.
            return -1;
        }

        public bool FileExists(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            return fileInfo.Exists;
        }

        /// <summary>
        /// File dates are returned as UTC.
        /// </summary>
        public DateTime FileCreated(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            return fileInfo.CreationTimeUtc;
        }

        /// <summary>
        /// File dates are returned as UTC.
        /// </summary>
        public DateTime FileUpdated(string filePath)
        {
            var fileInfo = ResolvedFileInfo(filePath);
            return fileInfo.LastWriteTimeUtc;
        }

        public string FileVersion(string filePath)
        {
            var versionInfo = FileVersionInfo.GetVersionInfo(ResolvePath(filePath));
            var version = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart, versionInfo.FileBuildPart,
                versionInfo.FilePrivatePart);
            return version.ToString();
        }

        public string FileSHA512(string filePath)
        {
            if (!FileExists(filePath))
            {
                return null;
            }

            using (var sha512 = new SHA512Managed())
            {
                using (var file = File.OpenRead(ResolvePath(filePath)))
                {
                    // Hash bytes become lowercase hex with BitConverter's dashes removed, giving
                    // 128 characters for SHA-512.
                    return BitConverter.ToString(sha512.ComputeHash(file)).Replace("-", "").ToLower();
                }
            }
        }

        public virtual bool ProcessRunning(string processName)
        {
            // Each call builds the whole process list again and tests membership in it.
            return ProcessList().Contains(processName);
        }

        public virtual ComparableList ProcessList()
        {
            // Uses ProcessName, which carries no path; a process whose name cannot be read is left
            // out instead of failing the whole list.
            var processList = Process.GetProcesses()
                // some system processes are inaccessible, e.g. System on OSX
                .Select(p => {
                    try {
                        return p.ProcessName;
                    } catch {
                        return null;
                    }
                })
                .Where(p => p != null)
                .ToList();
            return new ComparableList(processList);
        }

        /// <summary>
        /// Default without service support: every service reports as not running, and the service
        /// list is empty.
        /// </summary>
        public virtual bool ServiceRunning(string serviceName)
        {
            return false;
        }

        public virtual ComparableList ServiceList()
        {
            return new ComparableList(new List<string>());
        }

        /// <summary>
        /// Registry defaults: no key exists, and queries yield null.
        /// </summary>
        public virtual bool RegExists(string path)
        {
            return false;
        }

        public virtual string RegQuery(string path)
        {
            return null;
        }
    }
}
