/*
 * Downloads a segmented game (the page's type "segmented"): first the manifest (manifest.zip holding
 * manifest.json) from the given address into the version folder, then each file the manifest lists
 * into that folder, one after the other on a worker thread. Files already there at their listed size
 * are kept, so a download cut short goes on where it stopped. Progress is reported with the phase
 * ("manifest" while the manifest comes, "files" with the bytes of all listed files after), then the
 * completed or the failed callback is called with the job's name. A cancelled job ends quietly.
 */
namespace AlveVik.SegmentedDownload
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using AlveVik.Network.FileDownloader;
    using SharpBits.Base;

    internal class GameSegmentedDownloadJob : DownloadJob
    {
        public const string ManifestPhase = "manifest";
        public const string FilesPhase = "files";

        private readonly string name;
        private readonly string remoteUrl;
        private readonly string targetDir;
        private readonly Action<long, long, string> downloadProgressChangedCallback;
        private readonly Action<string> downloadCompletedCallback;
        private readonly Action<string> downloadFailedCallback;

        private readonly object requestLock = new object();
        private WebRequest currentRequest;
        private volatile bool cancelRequested;

        public GameSegmentedDownloadJob(
            string name,
            string remoteUrl,
            string targetDir,
            Action<long, long, string> downloadProgressChangedCallback,
            Action<string> downloadCompletedCallback,
            Action<string> downloadFailedCallback = null)
        {
            this.name = name;
            this.remoteUrl = remoteUrl;
            this.targetDir = targetDir;
            this.downloadProgressChangedCallback = downloadProgressChangedCallback;
            this.downloadCompletedCallback = downloadCompletedCallback;
            this.downloadFailedCallback = downloadFailedCallback;
        }

        public override bool Start()
        {
            if (SingletonBase<DownloadClient>.Instance.IsDownloadAlreadyOccurring(name))
            {
                return false;
            }

            if (!Uri.TryCreate(remoteUrl, UriKind.Absolute, out Uri manifestUri))
            {
                SingletonBase<LoggingManager>.Instance.LogException(new Exception($"Segmented download of {name}: invalid manifest address {remoteUrl}"));
                return false;
            }

            try
            {
                FileHelper.CreateDirectory(targetDir);
                new Thread(() => Run(manifestUri)) { IsBackground = true, Name = "Segmented download " + name }.Start();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                return false;
            }

            return true;
        }

        public override void Cancel()
        {
            lock (requestLock)
            {
                cancelRequested = true;
                currentRequest?.CancelAsync();
            }
        }

        public override void RemoveJobHandler(EventHandler<JobNotificationEventArgs> eventHandler)
        {
            // The job reports through its callbacks; it has no BITS notifications to unhook.
        }

        /// <summary>
        /// The full path of a listed file inside the version folder, or null when the listed path is
        /// empty, rooted or leads out of the folder.
        /// </summary>
        public static string GetLocalPath(string versionDirectory, GameManifestModel.ManifestFile file)
        {
            if (string.IsNullOrWhiteSpace(file?.Path))
            {
                return null;
            }

            string relative = file.Path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(relative))
            {
                return null;
            }

            string root = Path.GetFullPath(versionDirectory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(root, relative));
            return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase) && fullPath.Length > root.Length ? fullPath : null;
        }

        private void Run(Uri manifestUri)
        {
            Error result;
            try
            {
                result = Download(manifestUri);
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                result = cancelRequested ? Error.ErrorCancelRequested : Error.ErrorUnhandledException;
            }

            // Untracked first, so the completion handlers already see the game as not downloading.
            SingletonBase<DownloadClient>.Instance.RemoveDownloadJob(name);

            try
            {
                if (result == Error.Success)
                {
                    downloadCompletedCallback?.Invoke(name);
                }
                else if (result != Error.ErrorCancelRequested)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(new Exception($"Segmented download of {name} failed: {result}"));
                    downloadFailedCallback?.Invoke(name);
                }
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
        }

        private Error Download(Uri manifestUri)
        {
            var manifest = new GameManifest(manifestUri, targetDir);
            if (!DownloadFile(manifest, ManifestPhase, 0, 0))
            {
                return cancelRequested ? Error.ErrorCancelRequested : Error.ErrorAcquiringPackage;
            }

            try
            {
                manifest.Parse();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                return Error.ErrorExtractingPackage;
            }

            if (manifest.Model?.Files == null)
            {
                return Error.ErrorInvalidManifest;
            }

            var files = new List<SegmentFile>();
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameManifestModel.ManifestFile entry in manifest.Model.Files)
            {
                string path = GetLocalPath(targetDir, entry);
                if (path == null || entry.Size < 0 || !Uri.TryCreate(manifestUri, entry.Url ?? entry.Path.Replace('\\', '/'), out Uri uri))
                {
                    return Error.ErrorInvalidManifest;
                }

                if (!paths.Add(path))
                {
                    return Error.ErrorDuplicateFileName;
                }

                files.Add(new SegmentFile(uri, path, entry.Size));
            }

            long total = files.Sum(file => file.FileSize);
            long done = 0;
            ReportProgress(done, total, FilesPhase);

            foreach (SegmentFile file in files)
            {
                if (cancelRequested)
                {
                    return Error.ErrorCancelRequested;
                }

                if (!IsDownloaded(file.Path, file.FileSize))
                {
                    FileHelper.CreateDirectory(Path.GetDirectoryName(file.Path));
                    if (!DownloadFile(file, FilesPhase, done, total))
                    {
                        return cancelRequested ? Error.ErrorCancelRequested : Error.ErrorRequestingSegments;
                    }

                    if (!IsDownloaded(file.Path, file.FileSize))
                    {
                        return Error.ErrorValidatingSegment;
                    }
                }

                done += file.FileSize;
                ReportProgress(done, total, FilesPhase);
            }

            return Error.Success;
        }

        /// <summary>True when the file is on disk at the size the manifest lists.</summary>
        public static bool IsDownloaded(string path, long size)
        {
            return FileHelper.FileExists(path) && new FileInfo(path).Length == size;
        }

        /// <summary>
        /// Downloads one file and waits for it. Progress counts from bytesBefore out of total; with
        /// no total, the file's own progress is reported.
        /// </summary>
        private bool DownloadFile(ISetupFile file, string phase, long bytesBefore, long total)
        {
            AsyncCompletedEventArgs result = null;
            using (var finished = new ManualResetEvent(false))
            using (var request = new WebRequest(RequestBuilder.UserAgent))
            {
                request.DownloadProgressChanged += (sender, e) =>
                {
                    if (total > 0)
                    {
                        ReportProgress(bytesBefore + Math.Min(e.BytesReceived, file.FileSize), total, phase);
                    }
                    else
                    {
                        ReportProgress(e.BytesReceived, Math.Max(e.TotalBytesToReceive, 0), phase);
                    }
                };
                request.DownloadFileCompleted += (sender, e) =>
                {
                    result = e;
                    finished.Set();
                };

                lock (requestLock)
                {
                    if (cancelRequested)
                    {
                        return false;
                    }
                    currentRequest = request;
                }

                try
                {
                    request.AsyncDownloadFileWithRetries(file.Uri, file.Path);
                    finished.WaitOne();
                }
                finally
                {
                    lock (requestLock)
                    {
                        currentRequest = null;
                    }
                }
            }

            if (result.Error != null && !result.Cancelled)
            {
                SingletonBase<LoggingManager>.Instance.LogException(new Exception($"Downloading {file.Uri} to {file.FileName} failed: {result.Error.Message}", result.Error));
            }
            return !result.Cancelled && result.Error == null;
        }

        private void ReportProgress(long bytesDownloaded, long totalBytes, string phase)
        {
            try
            {
                downloadProgressChangedCallback?.Invoke(bytesDownloaded, totalBytes, phase);
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
        }

        private class SegmentFile : ISetupFile
        {
            public SegmentFile(Uri uri, string path, long fileSize)
            {
                Uri = uri;
                Path = path;
                FileName = System.IO.Path.GetFileName(path);
                FileSize = fileSize;
            }

            public Uri Uri { get; }
            public string Path { get; }
            public string FileName { get; }
            public long FileSize { get; }
        }
    }
}
