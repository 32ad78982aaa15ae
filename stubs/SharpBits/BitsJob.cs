// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
// A job transfers its files over HTTP (System.Net) on a worker thread into temporary files beside
// their local names; Complete() moves them into place.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json;

namespace SharpBits.Base
{
    [JsonObject(MemberSerialization.OptIn)]
    public class BitsJob : IDisposable
    {
        // The service's answer to a call the job's state does not allow.
        private const int BG_E_INVALID_STATE = unchecked((int)0x80200002);
        private static readonly TimeSpan ProgressInterval = TimeSpan.FromMilliseconds(200);

        [JsonProperty] private Guid id;
        [JsonProperty] private string displayName;
        [JsonProperty] private JobState state = JobState.Suspended;
        [JsonProperty] private JobPriority priority = JobPriority.Normal;
        [JsonProperty] private NotificationFlags notificationFlags = NotificationFlags.JobTransferred | NotificationFlags.JobError;
        [JsonProperty] private List<BitsFile> files = new List<BitsFile>();

        // Each start of the worker gets a new number; a worker whose number is no longer current stops.
        private int run;

        internal readonly object Sync = new object();

        public event EventHandler<JobNotificationEventArgs> OnJobModified;
        public event EventHandler<JobNotificationEventArgs> OnJobTransferred;
        public event EventHandler<JobNotificationEventArgs> OnJobError;

        [JsonConstructor]
        private BitsJob()
        {
        }

        internal BitsJob(Guid id, string displayName)
        {
            this.id = id;
            this.displayName = displayName;
        }

        internal Guid Id => id;

        public string DisplayName => displayName;

        public JobState State
        {
            get { lock (Sync) return state; }
        }

        public JobPriority Priority
        {
            get => priority;
            set { priority = value; BitsManager.Save(); }
        }

        public NotificationFlags NotificationFlags
        {
            get => notificationFlags;
            set { notificationFlags = value; BitsManager.Save(); }
        }

        public JobProgress Progress
        {
            get
            {
                lock (Sync)
                {
                    ulong transferred = 0, total = 0;
                    foreach (var file in files)
                    {
                        transferred += file.BytesTransferred;
                        total = file.BytesTotal == ulong.MaxValue || total == ulong.MaxValue ? ulong.MaxValue : total + file.BytesTotal;
                    }
                    return new JobProgress(transferred, total);
                }
            }
        }

        public ReadOnlyCollection<BitsFile> Files
        {
            get { lock (Sync) return files.ToList().AsReadOnly(); }
        }

        public ReadOnlyCollection<BitsFile> EnumFiles() => Files;

        public void AddFile(string remoteName, string localName)
        {
            lock (Sync)
            {
                ThrowIfFinished();
                files.Add(new BitsFile(remoteName, localName));
            }
            BitsManager.Save();
        }

        /// <summary>Starts (or restarts after an error) the transfer; a running or transferred job stays as it is.</summary>
        public void Resume()
        {
            lock (Sync)
            {
                ThrowIfFinished();
                if (state != JobState.Suspended && state != JobState.Error) return;
                StartWorker();
            }
            BitsManager.Save();
        }

        /// <summary>Moves the transferred files to their local names and ends the job.</summary>
        public void Complete()
        {
            lock (Sync)
            {
                ThrowIfFinished();
                run++;
                for (int i = 0; i < files.Count; i++)
                {
                    var temp = TempName(i);
                    if (files[i].Done)
                    {
                        File.Delete(files[i].LocalName);
                        File.Move(temp, files[i].LocalName);
                    }
                    else
                    {
                        File.Delete(temp);
                    }
                }
                state = JobState.Acknowledged;
            }
            BitsManager.Remove(this);
        }

        /// <summary>Ends the job and deletes what it transferred. A completed job cannot be cancelled.</summary>
        public void Cancel()
        {
            lock (Sync)
            {
                if (state == JobState.Cancelled) return;
                ThrowIfFinished();
                run++;
                state = JobState.Cancelled;
                for (int i = 0; i < files.Count; i++)
                {
                    File.Delete(TempName(i));
                }
            }
            BitsManager.Remove(this);
        }

        /// <summary>The job object is shared by everyone who enumerates it, so it stays usable.</summary>
        public void Dispose()
        {
        }

        /// <summary>A job found again in a new process goes on transferring if it was under way.</summary>
        internal void ContinueAfterRestart()
        {
            lock (Sync)
            {
                if (state == JobState.Queued || state == JobState.Connecting || state == JobState.Transferring)
                {
                    StartWorker();
                }
            }
        }

        private void StartWorker()
        {
            state = JobState.Queued;
            int current = ++run;
            new Thread(() => Transfer(current)) { IsBackground = true, Name = "BITS job " + displayName }.Start();
        }

        private void ThrowIfFinished()
        {
            if (state == JobState.Acknowledged || state == JobState.Cancelled)
            {
                throw new COMException("The job is " + state + ".", BG_E_INVALID_STATE);
            }
        }

        private string TempName(int index) =>
            Path.Combine(Path.GetDirectoryName(files[index].LocalName), "BIT" + id.ToString("N") + "_" + index + ".tmp");

        private void Transfer(int current)
        {
            try
            {
                for (int i = 0; ; i++)
                {
                    BitsFile file;
                    string temp;
                    lock (Sync)
                    {
                        if (run != current) return;
                        if (i == files.Count) break;
                        file = files[i];
                        temp = TempName(i);
                        if (file.Done) continue;
                        state = JobState.Connecting;
                    }
                    TransferFile(current, file, temp);
                }
                lock (Sync)
                {
                    if (run != current) return;
                    state = JobState.Transferred;
                }
                BitsManager.Save();
                Raise(OnJobTransferred, NotificationFlags.JobTransferred);
            }
            catch (Exception)
            {
                lock (Sync)
                {
                    if (run != current) return;
                    state = JobState.Error;
                }
                BitsManager.Save();
                Raise(OnJobError, NotificationFlags.JobError);
            }
        }

        /// <summary>
        /// Downloads one file into its temporary file, going on from what an earlier run left there
        /// when the server answers the range request.
        /// </summary>
        private void TransferFile(int current, BitsFile file, string temp)
        {
            var request = WebRequest.Create(file.RemoteName);
            long have = File.Exists(temp) ? new FileInfo(temp).Length : 0;
            if (have > 0 && request is HttpWebRequest httpRequest)
            {
                httpRequest.AddRange(have);
            }
            using (var response = request.GetResponse())
            {
                bool partial = response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.PartialContent;
                if (!partial) have = 0;
                lock (Sync)
                {
                    if (run != current) return;
                    file.BytesTransferred = (ulong)have;
                    file.BytesTotal = response.ContentLength < 0 ? ulong.MaxValue : (ulong)(have + response.ContentLength);
                    state = JobState.Transferring;
                }
                using (var input = response.GetResponseStream())
                using (var output = new FileStream(temp, partial ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                {
                    var buffer = new byte[81920];
                    var lastReport = DateTime.MinValue;
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        lock (Sync)
                        {
                            if (run != current) return;
                            file.BytesTransferred += (ulong)read;
                        }
                        if (DateTime.UtcNow - lastReport >= ProgressInterval)
                        {
                            lastReport = DateTime.UtcNow;
                            output.Flush();
                            BitsManager.Save();
                            Raise(OnJobModified, NotificationFlags.JobModification);
                        }
                    }
                }
            }
            lock (Sync)
            {
                if (run != current) return;
                if (file.BytesTotal != ulong.MaxValue && file.BytesTransferred != file.BytesTotal)
                {
                    throw new IOException("The transfer of " + file.RemoteName + " ended early.");
                }
                file.BytesTotal = file.BytesTransferred;
                file.Done = true;
            }
            BitsManager.Save();
            Raise(OnJobModified, NotificationFlags.JobModification);
        }

        /// <summary>
        /// Calls each listener in turn. Like the service, which ignores what a notification callback
        /// returns, a listener that throws does not keep the others from their call.
        /// </summary>
        private void Raise(EventHandler<JobNotificationEventArgs> handlers, NotificationFlags flag)
        {
            if (handlers == null || (notificationFlags & flag) == 0) return;
            foreach (EventHandler<JobNotificationEventArgs> handler in handlers.GetInvocationList())
            {
                try
                {
                    handler(this, new JobNotificationEventArgs());
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("BITS job " + displayName + ": a notification listener threw: " + e);
                }
            }
        }
    }
}
