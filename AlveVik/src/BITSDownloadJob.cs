/*
 * Wraps one Windows BITS download job behind the DownloadJob base, tracked by name in the shared
 * DownloadClient. Start does one of three things: it reuses a BITS job already tracked under the
 * same name, finishes that job at once if it has already transferred, or creates a new job. It
 * then hooks the error, transfer and progress notifications once and resumes the job. Job display
 * names hold a prefix, the download type and the name separated by slashes, and GetDownloadName
 * and GetDownloadType split them back apart.
 */
using System;
using System.Linq;
using SharpBits.Base;

namespace AlveVik
{
    internal class BITSDownloadJob : DownloadJob
    {
        /// <summary>
        /// The fixed first segment of every job display name built by GetFormattedDisplayName.
        /// </summary>
        private const string JobPrefix = "2989B882-F4CD-4AD7-B95F-9CA1A2929AD6";

        private readonly BitsManager bitsManager;
        private readonly DownloadClient.DownloadType bitsDownloadType;
        private readonly string name;
        private readonly string remoteFile;
        private readonly string localFilePath;
        private readonly JobPriority priority;
        private readonly Action<long, long, string> downloadProgressChangedCallback;
        private readonly Action<string> downloadCompletedCallback;
        private readonly Action<string> downloadFailedCallback;

        /// <summary>
        /// Carried over when a new wrapper adopts an existing job, so handlers are attached to that
        /// job only once.
        /// </summary>
        public bool HaveHookedEvents;
        
        public BitsJob BITSJob { get; set; }

        public BITSDownloadJob(BitsManager bitsManager, 
                               DownloadClient.DownloadType bitsDownloadType, 
                               string name, 
                               string remoteFile, 
                               string localFilePath, 
                               JobPriority priority, 
                               Action<long, long, string> downloadProgressChangedCallback, 
                               Action<string> downloadCompletedCallback, 
                               Action<string> downloadFailedCallback = null)
        {
            this.bitsManager = bitsManager;
            this.bitsDownloadType = bitsDownloadType;
            this.name = name;
            this.remoteFile = remoteFile;
            this.localFilePath = localFilePath;
            this.priority = priority;
            this.downloadProgressChangedCallback = downloadProgressChangedCallback;
            this.downloadCompletedCallback = downloadCompletedCallback;
            this.downloadFailedCallback = downloadFailedCallback;
        }

        /// <summary>
        /// Sets only BITSJob; the callbacks, name and paths keep their default values.
        /// </summary>
        public BITSDownloadJob(BitsJob job)
        {
            BITSJob = job;
        }

        public override bool Start()
        {
            var formattedName = GetFormattedDisplayName(bitsDownloadType, name);

            // Cleared first so the null check further down alone decides whether a new job is
            // created.
            BITSJob = null;

            if (SingletonBase<DownloadClient>.Instance.IsDownloadAlreadyOccurring(name, out var existingJob))
            {
                // Another kind of download under the same name blocks this one, and returning
                // false starts nothing.
                if (!(existingJob is BITSDownloadJob job))
                {
                    BITSJob = null;
                    return false;
                }

                BITSJob = job.BITSJob;
                // On a conflict the helper has already cancelled and disposed the old job, so only
                // the reference is dropped and a fresh job is made below.
                var conflicted = HandleConflictingJobInfo(BITSJob, remoteFile, localFilePath);

                if (conflicted)
                {
                    BITSJob = null;
                }
                else
                {
                    // Copies the flag so the existing job's handlers are not attached a second
                    // time.
                    HaveHookedEvents = job.HaveHookedEvents;

                    try
                    {
                        // An already transferred job is finished here: removed from
                        // DownloadClient, completed, disposed and reported. Returning false tells
                        // the caller nothing was started.
                        if (BITSJob.State == JobState.Transferred)
                        {
                            SingletonBase<DownloadClient>.Instance.RemoveDownloadJob(name);

                            BITSJob.Complete();
                            BITSJob.Dispose();

                            downloadCompletedCallback.Invoke(name);
                            return false;
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while touching the old job discards it, and a new job is
                        // created below instead.
                        CancelBITSJob(BITSJob);
                        BITSJob = null;
                        SingletonBase<LoggingManager>.Instance.LogException(e, true, false);
                    }
                }
            }

            if (BITSJob == null)
            {
                BITSJob = bitsManager.CreateJob(formattedName, JobType.Download);
                BITSJob.AddFile(remoteFile, localFilePath);
            }

            BITSJob.Priority = priority;
            // JobModification drives the progress callback; the other two flags drive failure and
            // completion.
            BITSJob.NotificationFlags = NotificationFlags.JobError | NotificationFlags.JobTransferred | NotificationFlags.JobModification;

            if (!HaveHookedEvents)
            {
                // The failure callback is optional, so one of two handler forms is attached; both
                // remove the download and cancel the job.
                if (downloadFailedCallback != null)
                {
                    BITSJob.OnJobError += (sender, e) =>
                    {
                        DownloadError(BITSJob);
                        downloadFailedCallback.Invoke(name);
                    };
                }
                else
                {
                    BITSJob.OnJobError += (sender, e) =>
                    {
                        DownloadError(BITSJob);
                    };
                }

                BITSJob.OnJobTransferred += (sender, e) =>
                {
                    try
                    {
                        // Only after Complete succeeds is the job disposed, completion reported
                        // and the name removed from DownloadClient.
                        BITSJob.Complete();
                    }
                    catch
                    {
                        // The file was not put in place: a failed download, not a finished one.
                        DownloadError(BITSJob);
                        downloadFailedCallback?.Invoke(name);
                        return;
                    }

                    BITSJob.Dispose();
                    downloadCompletedCallback.Invoke(name);
                    SingletonBase<DownloadClient>.Instance.RemoveDownloadJob(name);
                };

                BITSJob.OnJobModified += (sender, e) =>
                {
                    try
                    {
                        // The byte counts are cast to long; if reading them throws, progress is
                        // reported as 0 of 0 instead.
                        downloadProgressChangedCallback.Invoke((long)BITSJob.Progress.BytesTransferred, (long)BITSJob.Progress.BytesTotal, null);
                    }
                    catch (Exception)
                    {
                        downloadProgressChangedCallback.Invoke(0, 0, null);
                    }
                };

                HaveHookedEvents = true;
            }

            // Starts the transfer for a new job, or continues an adopted one.
            BITSJob.Resume();

            return true;
        }

        public override void Cancel()
        {
            BITSJob.Cancel();
        }

        /// <returns>If a conflict was found we return true so we can abort the job, we don't wan't dupes in our downloads folder</returns>
        private bool HandleConflictingJobInfo(BitsJob job, string newRemoteFileName, string newLocalFileName)
        {
            job.EnumFiles();

            // A reused job must hold exactly one file with the same remote and local names.
            // Anything else counts as a conflict, and the job is cancelled.
            if (job.Files.Count != 1)
            {
                CancelBITSJob(job);
                return true;
            }

            var jobFile = job.Files.First();

            if (jobFile.RemoteName != newRemoteFileName || jobFile.LocalName != newLocalFileName)
            {
                CancelBITSJob(job);
                return true;
            }

            return false;
        }

        public void DownloadError(BitsJob job)
        {
            // Removing the name first means DownloadClient no longer tracks this download before
            // the job is cancelled.
            SingletonBase<DownloadClient>.Instance.RemoveDownloadJob(name);
            CancelBITSJob(job);
        }

        public static void CancelBITSJob(BitsJob job)
        {
            // Cancel is followed by Dispose, so the job object must not be used afterwards.
            job.Cancel();
            job.Dispose();
        }

        private static string GetFormattedDisplayName(DownloadClient.DownloadType bitsDownloadType, string displayName)
        {
            // Example: type T and name N give the prefix followed by "/T/N".
            return $"{JobPrefix}/{bitsDownloadType}/{displayName}";
        }

        public override void RemoveJobHandler(EventHandler<JobNotificationEventArgs> eventHandler)
        {
            var job = BITSJob;
            try
            {
                // Failures while detaching the handler are ignored.
                job.OnJobModified -= eventHandler;
            }
            catch
            {
            }
        }

        public static string GetDownloadName(string formattedDownloadName)
        {
            // Example: "P/T/N" returns "N", and a string without any slash returns null.
            var lastSlash = formattedDownloadName.LastIndexOf('/');
            if (lastSlash == -1)
            {
                return null;
            }

            return formattedDownloadName.Substring(lastSlash + 1);
        }

        public static DownloadClient.DownloadType GetDownloadType(string formattedDownloadName)
        {
            var lastSlash = formattedDownloadName.LastIndexOf('/');
            var firstSlash = formattedDownloadName.IndexOf('/');
            if (lastSlash == -1)
            {
                return DownloadClient.DownloadType.None;
            }

            // Takes the text between the first and the last slash, so "P/T/N" yields "T". If that
            // text does not parse, type keeps the enum's default value.
            var length = lastSlash - (firstSlash + 1);
            Enum.TryParse(formattedDownloadName.Substring(firstSlash + 1, length), out DownloadClient.DownloadType type);
            return type;
        }
    }
}
