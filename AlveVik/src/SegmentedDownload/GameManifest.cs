/*
 * Fetches a zipped game manifest into a folder and turns it into a GameManifestModel. Once the
 * archive is at Path, calling Parse unzips it beside itself, deletes the zip and reads
 * manifest.json from the folder. Both a missing file and a failed parse leave Model null.
 */
namespace AlveVik.SegmentedDownload
{
    using System;
    using System.IO;
    using AlveVik.Network.FileDownloader;
    using Newtonsoft.Json;

    public class GameManifest : ISetupFile
    {
        private const string fileName = "manifest.zip";
        private const string ManifestName = "manifest.json";

        private readonly string folderPath;

        public GameManifest(Uri uri, string folderPath)
        {
            this.folderPath = folderPath;
            this.Uri = uri;
            this.Path = System.IO.Path.Combine(folderPath, fileName);
            this.FileSize = 0L;
            this.FileName = System.IO.Path.GetFileName(this.Path);
        }
        /// <summary>
        /// Model stays null until Parse runs.
        /// </summary>
        public GameManifestModel Model { get; private set; }

        public void Parse()
        {
            this.Model = this.ParseManifest();
        }

        public Uri Uri { get; }
        public string Path { get; }
        public string FileName { get; }
        public long FileSize { get; }

        private GameManifestModel ParseManifest()
        {
            var manifestPath = System.IO.Path.Combine(this.folderPath, ManifestName);
            // Removing any earlier manifest.json makes the read below see only what this archive
            // extracted, so an archive without that entry yields null rather than stale data.
            if (FileHelper.FileExists(manifestPath))
            {
                FileHelper.DeleteFile(manifestPath);
            }

            FileHelper.Unzip(this.Path, this.folderPath);
            // The zip is deleted after extraction, so a second Parse call has no archive to unzip.
            FileHelper.DeleteFile(this.Path);

            return ReadManifestFromFile(manifestPath);
        }

        public static GameManifestModel ReadManifestFromFile(string manifestPath)
        {
            if (!FileHelper.FileExists(manifestPath))
            {
                return null;
            }

            using (var streamReader = new StreamReader(manifestPath))
            {
                try
                {
                    return JsonConvert.DeserializeObject<GameManifestModel>(streamReader.ReadToEnd());
                }
                catch (Exception exception)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(exception, true, false);
                }
            }

            return null;
        }
    }
}
