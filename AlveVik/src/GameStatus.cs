/*
 * Tracks one game's install and download state and drives it through download, extraction and
 * launch. Initialize derives State and VersionNumber from the games folder on disk, then lets the
 * DownloadClient singleton override State to Downloading or ReadyToExtract. PrepareGame picks the
 * next step from State. DownloadGame starts a segmented or compressed download whose completion
 * calls DownloadFinish, which proceeds only while State is still Downloading. Progress, failure
 * and completion are reported through three events, which GameStore relays.
 */
using AlveVik.SegmentedDownload;
using SharpBits.Base;
using System;
using System.IO;
using System.Linq;

namespace AlveVik
{
  class GameStatus
  {
    public string GameId;

    public string VersionNumber { get; set; }

    public GameState State { get; set; }

    public event EventHandler GameDownloadFailed;

    public event EventHandler<GameDownloadProgressEventArgs> GameDownloadUpdate;

    public event EventHandler<GameDownloadCompleteEventArgs> GameDownloadCompleted;

    public enum GameState { Ready, Downloading, ReadyToExtract, Extracting, None }

    public GameStatus(string gameId)
    {
      GameId = gameId;
    }

    public void Initialize()
    {
      try
      {
        string[] directories = FileHelper.GetChildDirectories(FileHelper.GamesDirectory);
        string gameDirectoryPath = GetGameDirectoryPath();
        // No game folder means nothing is installed: State becomes None with an empty version
        // string.
        if (directories == null || !directories.Contains(gameDirectoryPath))
        {
          State = GameState.None;
          VersionNumber = "";
        }
        else
        {
          try
          {
            State = GameState.Ready;
            var versionIds = GetVersionIds();
            // Picks the highest numeric folder name, with non-numeric names counting as 0, so
            // folders 3, 12 and tmp give "12". With no folders, Max over int? returns null,
            // leaving VersionNumber null.
            VersionNumber = versionIds
              .Max(id => int.TryParse(id, out int parsedId) ? parsedId : (int?)0)?.ToString();
          }
          catch (Exception)
          {
            // A failure here leaves State as Ready, with the previous VersionNumber.
            SingletonBase<LoggingManager>.Instance.LogException(new Exception("error parsing versionID"));
          }
        }
        // Checked after the disk scan, so an active download, or a finished but unextracted one,
        // overrides Ready or None; ReadyToExtract wins if both apply.
        if (SingletonBase<DownloadClient>.Instance.IsDownloadAlreadyOccurring(GameId))
        {
          State = GameState.Downloading;
        }
        if (SingletonBase<DownloadClient>.Instance.ShouldHandleDownloadCompletion(GameId))
        {
          State = GameState.ReadyToExtract;
        }
      }
      catch (Exception e)
      {
        SingletonBase<LoggingManager>.Instance.LogException(e);
      }
    }

    private System.Collections.Generic.IEnumerable<string> GetVersionIds()
    {
      return FileHelper.GetChildDirectories(GetGameDirectoryPath()).Select(Path.GetFileName);
    }

    public void PrepareGame(string versionNumber, string downloadUrl, BundleType desktopBundleType, GameEngineManager engineManager, IGameLauncher gameLauncher)
    {
      switch (State)
      {
        case GameState.Ready:
          // An installed matching version launches directly; otherwise the requested version is
          // downloaded even though another version is present.
          if (engineManager.IsGameDownloaded(GameId, versionNumber))
          {
            engineManager.RunGame(GameId, versionNumber, gameLauncher);
            return;
          }
          PrepareGameForDownload(versionNumber, engineManager, desktopBundleType);
          DownloadGame(downloadUrl, versionNumber, desktopBundleType, engineManager, gameLauncher);
          break;
        case GameState.ReadyToExtract:
          // The earlier download is handed to the engine manager as compressed, without raising
          // GameDownloadCompleted.
          engineManager.HandleGameDownloadCompleted(GameId, versionNumber, gameLauncher, true);
          State = GameState.Ready;
          break;
        case GameState.None:
          PrepareGameForDownload(versionNumber, engineManager, desktopBundleType);
          DownloadGame(downloadUrl, versionNumber, desktopBundleType, engineManager, gameLauncher);
          break;
        case GameState.Downloading:
        case GameState.Extracting:
        default:
          break;
      }
    }

    public void PrepareGameForDownload(string versionNumber, GameEngineManager engineManager, BundleType bundleType)
    {
      GameDownloadUpdate?.Invoke(this, new GameDownloadProgressEventArgs(GameId, 0, 0));
      if (bundleType != BundleType.segmented)
      {
        engineManager.CreateDirectoryForGame(GameId, versionNumber);
      }
      else
      {
        // Segmented bundles clear any previous record for the game and register the new version,
        // which must be an integer string or Int32.Parse throws.
        SegmentedGameStatus.RemoveDownloadedGame(GameId);
        SegmentedGameStatus.AddGameVersion(GameId, Int32.Parse(versionNumber));
      }
    }

    public void DownloadGame(string downloadUrl, string versionNumber, BundleType desktopBundleType, GameEngineManager engineManager, IGameLauncher gameLauncher)
    {
      try
      {
        var downloadType = desktopBundleType.ToString();
        bool useSegmented = desktopBundleType == BundleType.segmented;
        // Segmented downloads go straight into the version folder and others to a single file
        // path, which is why completion passes isCompressed as !useSegmented.
        var target = useSegmented
          ? engineManager.GetGameDirectoryVersionPath(GameId, versionNumber)
          : engineManager.GetFileDownloadPath(GameId, versionNumber);

        SingletonBase<LoggingManager>.Instance.LogNativeGameState("game_download_start", GameId, downloadType);

        bool didStart = SingletonBase<DownloadClient>.Instance.Download(
            useSegmented,
            DownloadClient.DownloadType.GameDownload,
            GameId,
            downloadUrl,
            target,
            JobPriority.ForeGround,
            (long bytesDownloaded, long totalBytesToDownload, string phase) =>
            {
              HandleDownloadProgressChanged(GameId, bytesDownloaded, totalBytesToDownload, phase);
            },
            (string downloadGameId) =>
            {
              // Completion uses the version in VersionNumber, which is set below only if the
              // download started.
              DownloadFinish(engineManager, gameLauncher, isCompressed: !useSegmented, desktopBundleType);
            },
            (string downloadGameId) =>
            {
              SingletonBase<LoggingManager>.Instance.LogNativeGameState("game_download_failed", downloadGameId, downloadType);
              // Resetting State on failure lets a later PrepareGame start a fresh download.
              State = GameState.None;
              GameDownloadFailed?.Invoke(this, new EventArgs());
            }
        );

        if (didStart)
        {
          State = GameState.Downloading;
          VersionNumber = versionNumber;
        }
      }
      catch (Exception e)
      {
        SingletonBase<LoggingManager>.Instance.LogException(e);
      }
      // This update fires whether the download started, did not start or threw, so listeners see
      // the new State either way.
      GameDownloadUpdate?.Invoke(this, new GameDownloadProgressEventArgs(GameId, 0, 0));
    }

    private void HandleDownloadProgressChanged(string gameId, long bytesDownloaded, long totalBytesToDownload, string phase = null)
    {
      GameDownloadUpdate?.Invoke(this, new GameDownloadProgressEventArgs(gameId, bytesDownloaded, totalBytesToDownload, phase));
    }

    public void AddDownloadHandlers(GameEngineManager engineManager, IGameLauncher gameLauncher, BitsJob job)
    {
      // Used for BITS jobs found already running; their completion is always treated as a
      // compressed legacy bundle.
      job.OnJobTransferred += new EventHandler<JobNotificationEventArgs>((o, e) =>
      {
        DownloadFinish(engineManager, gameLauncher, isCompressed: true, BundleType.legacy);
      });
      job.OnJobModified += new EventHandler<JobNotificationEventArgs>((o, e) =>
      {
        GameDownloadUpdate?.Invoke(this, new GameDownloadProgressEventArgs(GameId, (long)job.Progress.BytesTransferred, (long)job.Progress.BytesTotal));
      });
    }

    public void DownloadFinish(GameEngineManager engineManager, IGameLauncher gameLauncher, bool isCompressed, BundleType downloadType)
    {
      if (State != GameState.Downloading)
      {
        // We manually canceled (deleted the game data).
        return;
      }
      // Extracting is held during HandleGameDownloadCompleted so PrepareGame ignores requests
      // meanwhile; Ready is restored after listeners are told.
      State = GameState.Extracting;
      SingletonBase<LoggingManager>.Instance.LogNativeGameState("game_download_finished", GameId, downloadType.ToString());
      engineManager.HandleGameDownloadCompleted(GameId, VersionNumber, gameLauncher, isCompressed);
      GameDownloadCompleted?.Invoke(this, new GameDownloadCompleteEventArgs(GameId, VersionNumber, gameLauncher));
      State = GameState.Ready;
    }

    private string GetGameDirectoryVersionPath(string version) => Path.Combine(GetGameDirectoryPath(), version);
    private string GetGameDirectoryPath() => Path.Combine(FileHelper.GamesDirectory, GameId);

    public void GameDataDeleted()
    {
      State = GameState.None;
    }

    public void CancelDownload()
    {
      SingletonBase<DownloadClient>.Instance.CancelDownload(GameId);
      // State becomes None right after the cancel request, so a late completion callback returns
      // early in DownloadFinish.
      State = GameState.None;
    }
  }
}
