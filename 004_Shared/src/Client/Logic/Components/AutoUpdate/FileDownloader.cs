/*
 * Downloads one file at a time from a URL into a fixed destination directory and reports the
 * result through events. Download rejects calls while busy, creates the directory if needed, names
 * the file after the last segment of the URL path, and sets the busy flag. It then hands off to
 * the overridable DownloadFile. When the transfer finishes, HandleFileCompleted deletes a failed
 * file, raises the errored or completed event, and clears the busy flag.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using JetBrains.Annotations;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate
{
    public class FileDownloader
    {
        private readonly string _downloadDestinationPath;
        /// <summary>
        /// Set from the moment a download starts until HandleFileCompleted finishes. A Download
        /// call during that time is dropped, not stored.
        /// </summary>
        private bool _downloading;

        /// <summary>
        /// When set, a failed download also removes the destination directory. The delete is
        /// non-recursive, so it works only if the directory is empty after the file is removed.
        /// </summary>
        [PublicAPI] protected bool UsesTemporaryDirs;

        public event FileDownloadCompleted OnDownloadCompleted;
        public event FileDownloadErrored OnDownloadErrored;

        public FileDownloader(string downloadDestinationPath)
        {
            _downloadDestinationPath = downloadDestinationPath;
        }

        /// <summary>
        /// Runs only when Download has just created the destination directory. The base version
        /// does nothing.
        /// </summary>
        [UsedImplicitly]
        public virtual void SetFolderPermission(string path)
        {
        }

        /// <summary>
        /// The completion handler captures filePath so HandleFileCompleted knows which file to
        /// clean up or report. Overrides must call HandleFileCompleted themselves, or the busy flag
        /// never clears.
        /// </summary>
        protected virtual void DownloadFile(string url, string filePath)
        {
            using (var client = new WebClient())
            {
                client.DownloadFileCompleted += (sender, e) => HandleFileCompleted(sender, e, filePath);
                client.DownloadFileAsync(new Uri(url), filePath);
            }
        }

        public void Download(string url)
        {
            if (_downloading)
            {
                Log.Warn("New url is queued while download in progress.");
                return;
            }

            // ensure download destination folder exists
            var path = _downloadDestinationPath;
            var downloadDestinationDirInfo = new DirectoryInfo(path);

            if (!downloadDestinationDirInfo.Exists)
            {
                downloadDestinationDirInfo.Create();
                SetFolderPermission(downloadDestinationDirInfo.FullName);
            }

            // determine filename
            Uri uri = new Uri(url);
            // LocalPath leaves out the query string. For example, a URL whose path is
            // /files/setup.msi and that has a query saves setup.msi in the destination directory.
            string filename = uri.LocalPath;
            path = Path.Combine(path, Path.GetFileName(filename));

            Log.Info($"Starting downloading package to '{path}' from '{url}'.");

            // Set only once the folder and URL are ready, so a failure above lets a later request
            // try again.
            _downloading = true;
            DownloadFile(url, path);
        }

        private void DownloadFileNative(string url, string filePath)
        {
            using (var client = new WebClient())
            {
                client.DownloadFileCompleted += (sender, e) => HandleFileCompleted(sender, e, filePath);
                client.DownloadFileAsync(new Uri(url), filePath);
            }
        }

        /// <summary>
        /// A cancelled transfer counts as a failure. In that case e.Error can be null, so
        /// subscribers to OnDownloadErrored may receive null.
        /// </summary>
        protected void HandleFileCompleted(object sender, AsyncCompletedEventArgs e, string filePath)
        {
            if (e.Error != null || e.Cancelled)
            {
                Log.Error($"Error during downloading file. {e.Error?.Message}");
                if (e.Error?.InnerException != null)
                {
                    Log.Warn($"File download possibly failed due to: {e.Error.InnerException.Message}");
                }

                // cleanup failed download
                try
                {
                    // Cleanup failures are only logged, so the errored event is still raised.
                    File.Delete(filePath);
                    if (UsesTemporaryDirs)
                    {
                        Directory.Delete(_downloadDestinationPath, recursive: false);
                    }
                }
                catch (Exception ex)
                {
                    Log.Warn($"Failed to delete failed download in {filePath}. {ex.Message}");
                }
                OnDownloadErrored?.Invoke(e.Error);
            }
            else
            {
                Log.Info($"Download completed, file is in '{filePath}'");
                OnDownloadCompleted?.Invoke(filePath);
            }

            // The flag clears only after the event handlers return, so a handler that calls
            // Download again is rejected as busy.
            _downloading = false;
        }
    }
}
