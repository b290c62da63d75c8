/*
 * File and directory helpers that copy trees, copy a single file with a size check, and delete
 * files or folders. Most helpers report failures through log messages and boolean results instead
 * of exceptions; CopyFiles, which logs nothing, is the exception and lets them propagate. Removal
 * is mutually recursive: RemoveFolder empties a directory through the private RemoveFilesInFolder,
 * which calls RemoveFolder for each subdirectory, and then deletes the directory itself.
 */
using System;
using System.IO;
using Shared.Debug;
using static System.String;

namespace Shared.Utility
{
    public static class Filesystem
    {
        /// <summary>
        /// Recursively copies every file and subfolder, overwriting existing target files;
        /// exceptions are not caught here.
        /// </summary>
        public static void CopyFiles(string sourceDir, string targetDir)
        {
            Directory.CreateDirectory(targetDir);
            foreach (var file in Directory.GetFiles(sourceDir))
                File.Copy(file, Path.Combine(targetDir, Path.GetFileName(file)), true);

            foreach (var directory in Directory.GetDirectories(sourceDir))
            {
                var folderName = Path.GetFileName(directory);
                if (IsNullOrEmpty(folderName)) continue;
                var targetFolder = Path.Combine(targetDir, folderName);
                CopyFiles(directory, targetFolder);
            }
        }

        public static bool CopyAndVerifySize(string path, string newPath, long expectedSize)
        {
            try
            {
                // No overwrite flag, so an existing file at newPath makes the copy fail and the
                // method return false.
                File.Copy(path, newPath);
            }
            catch (Exception e)
            {
                Log.Warn($"Copy failure. Reason: '{e.Message}.'");
                return false;
            }

            try
            {
                var copiedFileInfo = new FileInfo(newPath);
                // Only the length is compared; equal size is treated as a successful copy.
                var sizeMatches = (copiedFileInfo.Length == expectedSize);
                if (!sizeMatches)
                {
                    Log.Warn($"Invalid file size of copied installer. Was '{expectedSize}' but got '{copiedFileInfo.Length}'");
                }
                return sizeMatches;

            }
            catch (Exception e)
            {
                Log.Warn($"File info failure. Reason: '{e.Message}.'");
                return false;
            }
        }

        /// <summary>
        /// A missing file is not an error, and a failed delete is logged at debug level and
        /// swallowed.
        /// </summary>
        public static void RemoveFileIfExists(string path)
        {
            if (!File.Exists(path))
            {
                Log.Debug("Could not locate file in '" + path + "'.");
                return;
            }

            try
            {
                File.Delete(path);
            }
            catch (Exception exception)
            {
                Log.Debug("Could not remove installer from path '" + path + "'. Reason: '" + exception.Message + "'.");
            }
        }

        /// <summary>
        /// Deletes only the folder's contents and keeps the folder; returns false if it does not
        /// exist or any step threw.
        /// </summary>
        public static bool RemoveFilesInFolder(string folderName)
        {
            try
            {
                var dirInfo = new DirectoryInfo(folderName);
                return RemoveFilesInFolder(dirInfo);
            }
            catch (Exception e)
            {
                Log.Debug($"Could not remove target directory '{folderName}' with reason: '{e.Message}'");
            }
            return false;
        }

        /// <summary>
        /// logFileErrors only controls logging. The result is false if any file or directory could
        /// not be removed, including when the folder does not exist.
        /// </summary>
        public static bool RemoveFolder(string folderName, bool logFileErrors = false)
        {
            var dirInfo = new DirectoryInfo(folderName);
            var success = RemoveFilesInFolder(dirInfo, logFileErrors);

            try
            {
                // Recursive delete removes the folder along with anything the per-item pass left
                // behind.
                dirInfo.Delete(true);
            }
            catch (Exception e)
            {
                success = false;
                if (logFileErrors)
                {
                    Log.Debug($"Could not remove target directory '{dirInfo.Name}' with reason: '{e.Message}'");
                }
            }
            return success;
        }

        /// <summary>
        /// Exceptions from listing files or subdirectories are not caught here and reach the
        /// caller.
        /// </summary>
        private static bool RemoveFilesInFolder(DirectoryInfo dirInfo, bool logFileErrors = false)
        {
            if (!dirInfo.Exists)
                return false;

            var success = true;
            foreach (var fi in dirInfo.GetFiles())
            {
                try
                {
                    fi.Delete();
                }
                catch (Exception e)
                {
                    success = false;
                    if (logFileErrors)
                    {
                        Log.Debug("Could not remove file " + fi.Name + " with reason " + e.Message);
                    }
                }
            }

            foreach (var di in dirInfo.GetDirectories())
            {
                // RemoveFolder is evaluated before the && so every subfolder is processed even
                // after an earlier failure; it is called without logFileErrors, so failures inside
                // subfolders are not logged.
                success = RemoveFolder(di.FullName) && success;
                try
                {
                    // Refresh is needed because RemoveFolder has usually deleted the folder
                    // already and the cached Exists value would be stale.
                    di.Refresh();
                    if (di.Exists)
                        di.Delete();
                }
                catch (Exception e)
                {
                    success = false;
                    if (logFileErrors)
                    {
                        Log.Debug("Could not remove directory " + di.Name + " with reason " + e.Message);
                    }
                }
            }
            return success;
        }

    }
}
