/*
 * Downloads one remote file to a local path through WebRequest and reports progress, completion or
 * failure through the callbacks given to the constructor, keyed by the job name. Start wires the
 * progress and completion handlers, then begins the download with retries. A failure while
 * starting, or any outcome reported by the completion handler, removes the job from DownloadClient
 * by name. Cancel needs Start to have run first, since it uses the request Start stores in
 * webRequest.
 */
using SharpBits.Base;
using System;
using System.Net;

namespace AlveVik
{
    class WCDownloadJob : DownloadJob
    {
        /// <summary>
        /// Assigned in Start; Cancel uses it to stop the running download.
        /// </summary>
        WebRequest webRequest;

        private readonly string name;
        private readonly string remoteFile;
        private readonly string localFilePath;

        private readonly Action<Int64, Int64, string> downloadProgressChangedCallback;
        private readonly Action<string> downloadCompletedCallback;
        /// <summary>
        /// Optional; when null, a failed or cancelled download is only removed from the lists.
        /// </summary>
        private readonly Action<string> downloadFailedCallback;

        public WCDownloadJob(
            string name,
            string remoteFile,
            string localFilePath,
            Action<Int64, Int64, string> downloadProgressChangedCallback,
            Action<string> downloadCompletedCallback,
            Action<string> downloadFailedCallback = null)
        {
            this.name = name;
            this.remoteFile = remoteFile;
            this.localFilePath = localFilePath;
            this.downloadProgressChangedCallback = downloadProgressChangedCallback;
            this.downloadCompletedCallback = downloadCompletedCallback;
            this.downloadFailedCallback = downloadFailedCallback;
        }

        public override void Cancel()
        {
            webRequest.CancelAsync();
        }

        private void RemoveDownloadFromLists(string downloadName)
        {
            DownloadClient.Instance.RemoveDownloadJob(downloadName);
        }

        public override bool Start()
        {
            try
            {
                // The chained assignment also stores the request in the field so Cancel can reach
                // it.
                using (WebRequest webRequest = this.webRequest = new WebRequest(RequestBuilder.UserAgent))
                {
                    try
                    {
                        // Progress reports bytes received and total bytes, with null as the third
                        // argument.
                        webRequest.DownloadProgressChanged += (sender, e) =>
                            downloadProgressChangedCallback.Invoke(e.BytesReceived, e.TotalBytesToReceive, null);
                    }
                    catch (Exception)
                    {
                        LoggingManager.Instance.LogException(new Exception("downloadProgressChanged error"));

                        RemoveDownloadFromLists(name);
                        return false;
                    }

                    try
                    {
                        webRequest.DownloadFileCompleted += (sender, e) =>
                        {
                            // A download stopped through Cancel arrives here as Cancelled, so it
                            // takes the failure callback, not the completion one.
                            if (e.Cancelled || e.Error != null)
                            {
                                downloadFailedCallback?.Invoke(name);
                            }
                            else
                            {
                                downloadCompletedCallback.Invoke(name);
                            }

                            // Runs after both outcomes, so a finished job leaves DownloadClient's
                            // lists whether it succeeded or not.
                            RemoveDownloadFromLists(name);
                        };
                    }
                    catch (Exception)
                    {
                        LoggingManager.Instance.LogException(new Exception("downloadCompletedCallback or downloadFailedCallback error"));

                        RemoveDownloadFromLists(name);
                        return false;
                    }

                    try
                    {
                        // The outcome is reported later through the DownloadFileCompleted handler
                        // wired above.
                        webRequest.AsyncDownloadFileWithRetries(new Uri(remoteFile), localFilePath);
                    }
                    catch (Exception)
                    {
                        LoggingManager.Instance.LogException(new Exception("DownloadFileAsync error"));

                        RemoveDownloadFromLists(name);
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                // Unlike the inner catches, this path does not remove the job from
                // DownloadClient's lists.
                LoggingManager.Instance.LogException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Notifications go through the constructor callbacks, so removing a handler has nothing to
        /// do.
        /// </summary>
        public override void RemoveJobHandler(EventHandler<JobNotificationEventArgs> eventHandler)
        {
            // No op
        }
    }
}
