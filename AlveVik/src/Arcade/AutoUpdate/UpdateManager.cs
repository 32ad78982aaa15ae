/*
 * Keeps the client and its packaged plug-in up to date. Each poll sends the running version to the
 * update URL, which answers with the latest version and the URL of its package. A newer client
 * version is announced once (UpdateAvailable) and its installer downloaded through DownloadClient
 * into the updates folder. The finished download is recorded in the settings (UpdateDownloaded),
 * and InstallLatestUpdateDownloadedIfNewer starts that installer at the next start, on reopening,
 * or at once when the page forces the update. A newer plug-in is downloaded beside the old ones in
 * the plugins folder, where the next start finds it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using SharpBits.Base;

namespace AlveVik.Arcade.AutoUpdate
{
    public class UpdateManager
    {
        private const int PollIntervalInMilliseconds = 3600000;
        private const string UpdatesDirectoryName = "updates";
        private const string DownloadedVersionSettingKey = "update_downloaded_version";
        private const string DownloadedPathSettingKey = "update_downloaded_path";

        public event EventHandler UpdateAvailable;
        public event EventHandler UpdateDownloaded;

        private System.Threading.Timer pollingTimer;
        private readonly object checkLock = new object();

        /// <summary>
        /// The newer version already announced and being downloaded; a failed download clears it so
        /// the next check starts over.
        /// </summary>
        private Version availableVersion;

        /// <summary>
        /// Set by ForceUpdate when the package is not there yet; the finished download is then
        /// installed at once.
        /// </summary>
        private bool installWhenDownloaded;

        /// <summary>
        /// The first check runs at once, then one every hour.
        /// </summary>
        public void StartPollingForUpdates()
        {
            pollingTimer = new System.Threading.Timer(_ => CheckForUpdates(), null, 0, PollIntervalInMilliseconds);
        }

        /// <summary>
        /// Installs a downloaded newer version now and exits; otherwise checks, downloads and then
        /// installs.
        /// </summary>
        public void ForceUpdate()
        {
            if (InstallLatestUpdateDownloadedIfNewer())
            {
                MainForm.AllowHideOnClose = false;
                Application.Exit();
                return;
            }

            installWhenDownloaded = true;
            ThreadPool.QueueUserWorkItem(_ => CheckForUpdates());
        }

        /// <summary>
        /// Checks now and downloads a newer version; the recorded download is installed at the next
        /// start.
        /// </summary>
        public void DownloadAndScheduleInstall()
        {
            ThreadPool.QueueUserWorkItem(_ => CheckForUpdates());
        }

        /// <summary>
        /// True only when the recorded download is newer than the running version and its installer
        /// was started; the caller then exits so the installer can replace the files and relaunch.
        /// </summary>
        public static bool InstallLatestUpdateDownloadedIfNewer()
        {
            var settings = SingletonBase<FBSettings>.Instance;
            Version.TryParse(settings.GetValue<string>(DownloadedVersionSettingKey), out Version downloadedVersion);
            string installerPath = settings.GetValue<string>(DownloadedPathSettingKey);

            if (downloadedVersion == null || downloadedVersion <= EnvironmentHelper.AppVersion || !File.Exists(installerPath))
            {
                return false;
            }

            try
            {
                SingletonBase<LoggingManager>.Instance.LogUpdateInitiated();
                Process.Start(installerPath, string.Format("/silent /relaunch \"{0}\"", System.Reflection.Assembly.GetEntryAssembly().Location));
                return true;
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                MessageBox.Show(UpdaterConstants.UpdateError);
                return false;
            }
        }

        private void CheckForUpdates()
        {
            lock (checkLock)
            {
                CheckForAppUpdate();
                CheckForFenixUpdate();
            }
        }

        private void CheckForAppUpdate()
        {
            var latest = GetLatestVersion(RequestHelper.UpdateCheckUrl, EnvironmentHelper.AppVersion);
            if (latest == null || latest.Item1 <= EnvironmentHelper.AppVersion || latest.Item1 == availableVersion)
            {
                return;
            }

            Version version = latest.Item1;
            availableVersion = version;
            SingletonBase<LoggingManager>.Instance.LogUpdateAvailable();
            UpdateAvailable?.Invoke(this, EventArgs.Empty);

            var settings = SingletonBase<FBSettings>.Instance;
            string downloadedPath = settings.GetValue<string>(DownloadedPathSettingKey);
            if (settings.GetValue<string>(DownloadedVersionSettingKey) == version.ToString() && File.Exists(downloadedPath))
            {
                // A run before this one already downloaded it.
                UpdateDownloadCompleted(version, downloadedPath);
                return;
            }

            string installerPath = Path.Combine(FileHelper.ExecutableDirectory, UpdatesDirectoryName, version.ToString(),
                Path.GetFileName(new Uri(latest.Item2).LocalPath));
            Directory.CreateDirectory(Path.GetDirectoryName(installerPath));

            bool started = SingletonBase<DownloadClient>.Instance.Download(false, DownloadClient.DownloadType.AppUpdate,
                version.ToString(), latest.Item2, installerPath, JobPriority.Normal,
                (bytes, total, phase) => { },
                name => UpdateDownloadCompleted(version, installerPath),
                name => availableVersion = null);
            if (!started)
            {
                availableVersion = null;
            }
        }

        private void UpdateDownloadCompleted(Version version, string installerPath)
        {
            var settings = SingletonBase<FBSettings>.Instance;
            settings.SetValue(DownloadedVersionSettingKey, version.ToString());
            settings.SetValue(DownloadedPathSettingKey, installerPath);

            SingletonBase<LoggingManager>.Instance.LogUpdateDownloaded();
            UpdateDownloaded?.Invoke(this, EventArgs.Empty);

            if (installWhenDownloaded)
            {
                MainForm.SafeBeginInvokeAction(() =>
                {
                    if (InstallLatestUpdateDownloadedIfNewer())
                    {
                        MainForm.AllowHideOnClose = false;
                        Application.Exit();
                    }
                });
            }
        }

        /// <summary>
        /// The plug-in needs no install: FenixFinder picks the newest signed fenix*.dll in plugins at
        /// start, and the clean-up gate deletes the older ones.
        /// </summary>
        private void CheckForFenixUpdate()
        {
            var latest = GetLatestVersion(RequestHelper.UpdateFenixUrl, FenixFinder.FenixVersion);
            if (latest == null || (FenixFinder.FenixVersion != null && latest.Item1 <= FenixFinder.FenixVersion))
            {
                return;
            }

            string fenixPath = FenixFinder.GetExpectedFenixPath(latest.Item1.ToString());
            if (File.Exists(fenixPath))
            {
                return;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(fenixPath));
            SingletonBase<DownloadClient>.Instance.Download(false, DownloadClient.DownloadType.FenixUpdate,
                FenixFinder.FenixDllPrefix + latest.Item1, latest.Item2, fenixPath, JobPriority.Normal,
                (bytes, total, phase) => { },
                name => { });
        }

        /// <summary>
        /// The answer is a JSON object of strings: "version" (the latest) and "download_url" (its
        /// package). Null when the check fails or the answer names no version.
        /// </summary>
        private static Tuple<Version, string> GetLatestVersion(string updateUrl, Version currentVersion)
        {
            try
            {
                string url = new UriBuilder(updateUrl).SetQueryParameter("version", currentVersion?.ToString() ?? string.Empty).ToString();
                using (var request = new WebRequest(RequestBuilder.UserAgent))
                {
                    string response = request.DownloadStringWithRetries(url);
                    var answer = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);
                    if (answer == null
                        || !answer.TryGetValue("version", out string version)
                        || !Version.TryParse(version, out Version latestVersion)
                        || !answer.TryGetValue("download_url", out string downloadUrl)
                        || string.IsNullOrEmpty(downloadUrl))
                    {
                        return null;
                    }

                    return new Tuple<Version, string>(latestVersion, downloadUrl);
                }
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
                return null;
            }
        }
    }
}
