/*
 * Tracks and starts file downloads under a name key, choosing per request between a segmented
 * download, a Windows BITS job or a plain fallback job. BITS jobs outlive the process, so this
 * app's jobs are recognised by a fixed display-name prefix, and at startup they are cancelled,
 * completed or re-attached according to their state. nameToDownload holds the active jobs by name.
 * nameToHandleDownloadCompletion holds names whose finished transfer still needs handling by the
 * caller, and ShouldHandleDownloadCompletion consumes each entry once. If BitsManager cannot be
 * created, BITSEnabled is false and every BITS path is skipped.
 */
#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using AlveVik.SegmentedDownload;
using SharpBits.Base;

#endregion

namespace AlveVik
{
    class DownloadClient : SingletonBase<DownloadClient>
    {
        private readonly BitsManager bitsManager;
        /// <summary>
        /// Marks jobs this app created. Any BITS job whose display name starts with this string is
        /// treated as ours.
        /// </summary>
        private const string JobPrefix = "2989B882-F4CD-4AD7-B95F-9CA1A2929AD6";

        private readonly ConcurrentDictionary<string, DownloadJob> nameToDownload;
        private readonly ConcurrentDictionary<string, bool> nameToHandleDownloadCompletion;

        private bool BITSEnabled
        {
            get { return bitsManager != null; }
        }

        public DownloadClient()
        {
            nameToDownload = new ConcurrentDictionary<string, DownloadJob>();
            nameToHandleDownloadCompletion = new ConcurrentDictionary<string, bool>();

            // A failure here is logged and swallowed, which leaves bitsManager null and turns BITS
            // off for the process.
            try
            {
                bitsManager = new BitsManager();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
            nameToDownload = new ConcurrentDictionary<string, DownloadJob>();
        }

        public BitsJob[] GetDownloadingBitsJobs()
        {
            if (bitsManager == null) return new BitsJob[0];
            try
            {
                // EnumJobs yields key/value pairs, and only the job values that carry our prefix
                // are kept. Any failure while enumerating gives an empty array.
                return
                    bitsManager.EnumJobs().ToList()
                        .Select(jobKVP => jobKVP.Value)
                        .Where(IsOurBitsJob)
                        .ToArray();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                return new BitsJob[0];
            }
        }

        public BitsJob[] GetDownloadingBitsJobsOfType(DownloadType type)
        {
            return GetDownloadingBitsJobs().Where(job => BITSDownloadJob.GetDownloadType(job.DisplayName) == type).ToArray();
        }

        public enum DownloadType
        {
            AppUpdate,
            GameDownload,
            FenixUpdate,
            None
        }


        /// <summary>
        /// Suspended or errored jobs left from an earlier run are cancelled. Transferred ones are
        /// completed now and flagged for completion handling. Still-running ones are tracked again
        /// and handled when their transfer finishes.
        /// </summary>
        public void HandleOurJobsOnStartup()
        {
            if (!BITSEnabled) return;
            var downloadingBitsJobs = GetDownloadingBitsJobs();
            if (downloadingBitsJobs == null) return;
            foreach (var job in downloadingBitsJobs)
            {
                string name = BITSDownloadJob.GetDownloadName(job.DisplayName);

                switch (job.State)
                {
                    case JobState.Suspended:
                    case JobState.Error:
                        BITSDownloadJob.CancelBITSJob(job);
                        break;
                    case JobState.Transferred:
                    {
                        nameToHandleDownloadCompletion.TryAdd(name, true);
                        try
                        {
                            job.Complete();
                            job.Dispose();
                        }
                        catch
                        {
                            // Cancelling after a failed Complete keeps the stale job from staying
                            // in the BITS queue.
                            job.Cancel();
                        }
                    }
                        break;
                    default:
                    {
                        // We can only get progress on a job of type BITSDownloadJob.
                        var downloadJob = new BITSDownloadJob(job);
                        nameToDownload.TryAdd(name, downloadJob);
                    }
                        // We know to handle the completion since we have this still valid job object in this process
                        job.OnJobTransferred += (sender, e) =>
                        {
                            try
                            {
                                job.Complete();
                                job.Dispose();
                            }
                            catch
                            {
                                job.Cancel();
                            }
                            nameToDownload.TryRemove(name, out _);                        
                            nameToHandleDownloadCompletion.TryAdd(name, true);
                        };
                        break;
                }
            }
        }

        /// <summary>
        /// Lists the names of our game-download jobs that are still in progress. Suspended, errored
        /// and transferred jobs are skipped. The list is empty when BITS is disabled.
        /// </summary>
        public List<string> GetDownloadingJobs()
        {
            var list = new List<string>();
            if (!BITSEnabled) return list;
            var downloadingBitsJobs = GetDownloadingBitsJobs();
            if (downloadingBitsJobs == null) return null;
            foreach (var job in downloadingBitsJobs)
            {
                switch (job.State)
                {
                    case JobState.Suspended:
                    case JobState.Error:
                    case JobState.Transferred:
                        break;
                    default:
                        var jobName = BITSDownloadJob.GetDownloadName(job.DisplayName);
                        if (BITSDownloadJob.GetDownloadType(job.DisplayName) == DownloadType.GameDownload) list.Add(jobName);
                        break;
                }
            }
            return list;
        }

        public List<string> GetDownloadingJobsOfType(DownloadType type)
        {
            var downloadingBitsJobs = GetDownloadingBitsJobsOfType(type);
            if (downloadingBitsJobs == null) return null;
            return downloadingBitsJobs.Where(
                job => job.State != JobState.Suspended && job.State != JobState.Error && job.State != JobState.Transferred).Select(job => BITSDownloadJob.GetDownloadName(job.DisplayName)).ToList();
        }

        static bool IsOurBitsJob(BitsJob job)
        {
            return job?.DisplayName != null && job.DisplayName.StartsWith(JobPrefix);
        }

        /// <summary>
        /// Segmented download wins even when BITS is available. The duplicate-name check applies
        /// only to the non-BITS fallback. A job is recorded only if Start succeeds, and TryAdd
        /// keeps any existing entry under the same name.
        /// </summary>
        public bool Download(bool useSegmentedDownload, DownloadType bitsDownloadType, string name, string remoteFile, string localFilePath, JobPriority priority, Action<long, long, string> downloadProgressChangedCallback, Action<string> downloadCompletedCallback, Action<string> downloadFailedCallback = null)
        {
            DownloadJob downloadJob;
            if (useSegmentedDownload)
            {
                downloadJob = new GameSegmentedDownloadJob(name, remoteFile, localFilePath, downloadProgressChangedCallback, downloadCompletedCallback, downloadFailedCallback);
            }                                                                    
            else if (BITSEnabled)
            {
                downloadJob = new BITSDownloadJob(bitsManager, bitsDownloadType, name, remoteFile, localFilePath, priority, downloadProgressChangedCallback, downloadCompletedCallback, downloadFailedCallback);
            }
            else
            {
                if (nameToDownload.TryGetValue(name, out _))
                {
                    return false;
                }
                else
                {
                    downloadJob = new WCDownloadJob(name, remoteFile, localFilePath, downloadProgressChangedCallback, downloadCompletedCallback, downloadFailedCallback);
                }
            }

            if (downloadJob.Start())
            {
                nameToDownload.TryAdd(name, downloadJob);
                return true;
            }
            return false;
        }

        public bool IsDownloadAlreadyOccurring(string name)
        {
            return IsDownloadAlreadyOccurring(name, out _);
        }

        public bool IsDownloadAlreadyOccurring(string name, out DownloadJob job)
        {
            try
            {
                nameToDownload.TryGetValue(name, out job);
                return job != null;
            }
            catch
            {
                job = null;
                return false;
            }
        }

        /// <summary>
        /// Removing the entry makes this a one-shot answer. The first call after a transfer returns
        /// true, and later calls return false until the name is flagged again.
        /// </summary>
        public bool ShouldHandleDownloadCompletion(string name)
        {
            try
            {
                nameToHandleDownloadCompletion.TryRemove(name, out var result);
                return result;
            }
            catch { return false; }
        }

        public void RemoveDownloadJob(string name)
        {
            nameToDownload.TryRemove(name, out _);
        }

        /// <summary>
        /// The job is untracked before Cancel is attempted, so the name is free even if cancelling
        /// throws.
        /// </summary>
        public void CancelDownload(string key)
        {
            nameToDownload.TryRemove(key, out DownloadJob downloadJobToCancel);

            if (downloadJobToCancel == null)
            {
                return;
            }

            try
            {
                downloadJobToCancel.Cancel();
            }
            catch (COMException e)
            {
                // Most times this really means that the call rejected.
                // Ignore the exception but log it.
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
        }
    }
}
