// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
// The service's job queue is this process's job table, kept in a state file under the user's local
// application data, so a later process finds the jobs again (and goes on with unfinished transfers).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SharpBits.Base
{
    public class BitsManager
    {
        private static readonly object sync = new object();
        private static Dictionary<Guid, BitsJob> jobs;

        private static string StateFile => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SharpBits", "jobs.json");

        public BitsManager()
        {
            List<BitsJob> loaded;
            lock (sync)
            {
                if (jobs != null) return;
                Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
                loaded = File.Exists(StateFile)
                    ? JsonConvert.DeserializeObject<List<BitsJob>>(File.ReadAllText(StateFile)) ?? new List<BitsJob>()
                    : new List<BitsJob>();
                jobs = loaded.ToDictionary(job => job.Id);
            }
            foreach (var job in loaded)
            {
                job.ContinueAfterRestart();
            }
        }

        /// <summary>Every job in the queue, the same object for a job each time.</summary>
        public Dictionary<Guid, BitsJob> EnumJobs()
        {
            lock (sync)
            {
                return new Dictionary<Guid, BitsJob>(jobs);
            }
        }

        public BitsJob CreateJob(string displayName, JobType jobType)
        {
            var job = new BitsJob(Guid.NewGuid(), displayName);
            lock (sync)
            {
                jobs.Add(job.Id, job);
            }
            Save();
            return job;
        }

        internal static void Remove(BitsJob job)
        {
            lock (sync)
            {
                jobs.Remove(job.Id);
            }
            Save();
        }

        /// <summary>Writes the whole queue; never called while a job's own lock is held.</summary>
        internal static void Save()
        {
            lock (sync)
            {
                var list = new JArray();
                foreach (var job in jobs.Values)
                {
                    lock (job.Sync)
                    {
                        list.Add(JObject.FromObject(job));
                    }
                }
                var temp = StateFile + ".tmp";
                File.WriteAllText(temp, list.ToString());
                if (File.Exists(StateFile))
                {
                    File.Replace(temp, StateFile, null);
                }
                else
                {
                    File.Move(temp, StateFile);
                }
            }
        }
    }
}
