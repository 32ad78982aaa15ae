/*
 * Keeps which version of a segmented game is the downloaded one. The version is written to a small
 * file in the game's folder under the games directory, beside the version folders, so deleting the
 * game's data forgets it too. The game's files live in the folder named after that version, as with
 * the other games, and the manifest.json kept there lists what a whole download holds.
 */
namespace AlveVik.SegmentedDownload
{
    using System;
    using System.Globalization;
    using System.IO;

    public static class SegmentedGameStatus
    {
        private const string VersionFileName = "segmented.version";
        private const string ManifestName = "manifest.json";

        private static readonly object statusLock = new object();

        /// <summary>
        /// The name of the version folder of the segmented game, or null when the game is not a
        /// segmented one.
        /// </summary>
        public static string GetFolderName(string gameId)
        {
            int? version = GetGameVersion(gameId);
            return version?.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// True when the game is a segmented one and its download is not the given version or is not
        /// whole: the manifest is missing, or a file it lists is missing or of another size. False for
        /// a game that is not segmented.
        /// </summary>
        public static bool ShouldReDownload(string gameId, string versionNumber)
        {
            int? version = GetGameVersion(gameId);
            if (version == null)
            {
                return false;
            }

            if (!int.TryParse(versionNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out int wanted) || wanted != version.Value)
            {
                return true;
            }

            try
            {
                string versionDirectory = Path.Combine(GameEngineManager.GetGameDirectoryPath(gameId), version.Value.ToString(CultureInfo.InvariantCulture));
                GameManifestModel manifest = GameManifest.ReadManifestFromFile(Path.Combine(versionDirectory, ManifestName));
                if (manifest?.Files == null)
                {
                    return true;
                }

                foreach (GameManifestModel.ManifestFile file in manifest.Files)
                {
                    string path = GameSegmentedDownloadJob.GetLocalPath(versionDirectory, file);
                    if (path == null || !GameSegmentedDownloadJob.IsDownloaded(path, file.Size))
                    {
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Forgets the downloaded version of the game. Its files stay until they are replaced or the
        /// old versions are cleaned up.
        /// </summary>
        public static void RemoveDownloadedGame(string gameId)
        {
            lock (statusLock)
            {
                try
                {
                    string versionFile = GetVersionFilePath(gameId);
                    if (FileHelper.FileExists(versionFile))
                    {
                        FileHelper.DeleteFile(versionFile);
                    }
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                }
            }
        }

        /// <summary>
        /// Records the version being downloaded as the game's version, creating the game's folder if
        /// needed.
        /// </summary>
        public static void AddGameVersion(string gameId, int version)
        {
            lock (statusLock)
            {
                FileHelper.CreateDirectory(GameEngineManager.GetGameDirectoryPath(gameId));
                File.WriteAllText(GetVersionFilePath(gameId), version.ToString(CultureInfo.InvariantCulture));
            }
        }

        private static int? GetGameVersion(string gameId)
        {
            if (string.IsNullOrEmpty(gameId))
            {
                return null;
            }

            lock (statusLock)
            {
                try
                {
                    string versionFile = GetVersionFilePath(gameId);
                    if (!FileHelper.FileExists(versionFile))
                    {
                        return null;
                    }

                    string text = FileHelper.FileReadAllText(versionFile).Trim();
                    return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int version) ? version : (int?)null;
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                    return null;
                }
            }
        }

        private static string GetVersionFilePath(string gameId) => Path.Combine(GameEngineManager.GetGameDirectoryPath(gameId), VersionFileName);
    }
}
