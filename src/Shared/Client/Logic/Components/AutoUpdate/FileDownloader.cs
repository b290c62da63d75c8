/*
 * Downloads one file at a time from a URL into a destination directory on a background task and
 * reports the outcome through events. Download takes the file name from the URL path, creates the
 * destination's parent directory if missing, and hands off to the overridable DownloadFile.
 * DownloadFileAsync writes the response to disk and raises OnDownloadCompleted. On failure it
 * removes partial output and raises OnDownloadErrored. The _downloading flag rejects calls while a
 * download runs.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate {
    /// <summary>
    /// Simple file download from URL through HTTP client.
    /// </summary>
    public class FileDownloader {
        // Increases HttpClient size to ~150MB to avoid large pkg download exceptions.
        private static readonly HttpClient Client = new HttpClient { MaxResponseContentBufferSize = 150000000 };

        private readonly string _downloadDestinationPath;
        /// <summary>
        /// Set by Download and cleared only at the end of DownloadFileAsync, so an override of
        /// DownloadFile that never runs it leaves every later Download rejected.
        /// </summary>
        private bool _downloading;

        /// <summary>
        /// When set, a failed download also deletes the destination directory; the non-recursive
        /// Directory.Delete succeeds only if it is empty, and a failure is logged as a warning.
        /// </summary>
        protected bool UsesTemporaryDirs;

        public FileDownloader(string downloadDestinationPath) {
            _downloadDestinationPath = downloadDestinationPath;
        }

        public event FileDownloadCompleted OnDownloadCompleted;
        public event FileDownloadErrored OnDownloadErrored;

        public virtual void SetFolderPermission(string path) {
            // no-op
        }

        /// <summary>
        /// Download returns at once; the events are raised later on a thread-pool thread.
        /// </summary>
        protected virtual void DownloadFile(string url, string filePath) {
            Task.Run(() => DownloadFileAsync(url, filePath));
        }

        protected virtual async Task DownloadFileAsync(string url, string filePath) {
            try {
                // Removed first because FileMode.CreateNew below throws if the file already
                // exists.
                if (File.Exists(filePath)) {
                    File.Delete(filePath);
                }

                HttpResponseMessage response = await Client.GetAsync(url);
                response.EnsureSuccessStatusCode();
                using (FileStream fs = new FileStream(filePath, FileMode.CreateNew)) {
                    await response.Content.CopyToAsync(fs);
                }

                Log.Info("Download completed, file is in '" + filePath + "'");
                OnDownloadCompleted?.Invoke(filePath);
            } catch (Exception e) {
                this._downloading = false;
                Log.Error("Error during file download. " + e.Message);
                try {
                    File.Delete(filePath);
                    if (UsesTemporaryDirs) {
                        Directory.Delete(_downloadDestinationPath);
                    }
                } catch (Exception deleteException) {
                    Log.Warn("Failed to delete failed download in " + filePath + ". " + deleteException.Message);
                }

                OnDownloadErrored?.Invoke(e);
            }

            // Reached on both paths only after the event handlers return, so a Download call made
            // from an OnDownloadCompleted handler is still rejected.
            this._downloading = false;
        }

        public void Download(string url) {
            // The new URL is not kept; the call only logs and returns.
            if (this._downloading) {
                Log.Warn("New url is queued while download in progress.");
                return;
            }

            this._downloading = true;
            string destinationDirectory = _downloadDestinationPath;

            DirectoryInfo destinationParentInfo = Directory.GetParent(destinationDirectory);
            if (!destinationParentInfo.Exists) {
                destinationParentInfo.Create();
                SetFolderPermission(destinationParentInfo.FullName);
            }

            // Only the last path segment is used. For example, a URL with path /pkg/client.pkg and
            // a query string saves as client.pkg inside the destination directory.
            string filePath = new Uri(url).LocalPath;

            destinationDirectory = Path.Combine(destinationDirectory, Path.GetFileName(filePath));
            Log.Info("Starting package download to '" + destinationDirectory + "' from '" + url + "'.");
            DownloadFile(url, destinationDirectory);
        }
    }
}
