/*
 * Singleton registry of GameStatus objects keyed by game id, each created on first request. Each
 * new status is initialized from disk and download state. Its three download events are re-raised
 * from the store, so listeners subscribe only once. InitialSetup, which acts once, creates
 * statuses for game downloads already in progress and attaches handlers to their BITS jobs.
 */
using SharpBits.Base;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace AlveVik
{
  class GameStore : SingletonBase<GameStore>
  {
    private readonly ConcurrentDictionary<string, GameStatus> gameStatusMap;
    private bool hasBeenSetup;

    public event EventHandler GameDownloadFailed;

    public event EventHandler<GameDownloadProgressEventArgs> GameDownloadUpdate;

    public event EventHandler<GameDownloadCompleteEventArgs> GameDownloadCompleted;

    public GameStore()
    {
      gameStatusMap = new ConcurrentDictionary<string, GameStatus>();
    }

    public GameStatus GetOrInitializeGameStatus(string gameId, GameEngineManager engineManager = null)
    {
      if (gameStatusMap.TryGetValue(gameId, out GameStatus gameStatus))
      {
        return gameStatus;
      }
      else
      {
        gameStatus = new GameStatus(gameId);
        gameStatus.Initialize();

        gameStatusMap.TryAdd(gameId, gameStatus);
        gameStatus.GameDownloadCompleted += (object sender, GameDownloadCompleteEventArgs e) =>
        {
          // The arguments are rebuilt with the store as sender, rather than passing the status's
          // arguments through.
          GameDownloadCompleted?.Invoke(this, new GameDownloadCompleteEventArgs(e.GameId, e.Version, e.GameLauncher));
        };

        gameStatus.GameDownloadFailed += (object sender, EventArgs e) =>
        {
          GameDownloadFailed?.Invoke(this, EventArgs.Empty);
        };

        gameStatus.GameDownloadUpdate += (object sender, GameDownloadProgressEventArgs e) =>
        {
          GameDownloadUpdate?.Invoke(this, new GameDownloadProgressEventArgs(e.GameId, e.BytesDownloaded, e.TotalBytesToDownload, e.Phase));
        };

        return gameStatus;
      }
    }

    public void InitialSetup(GameEngineManager engineManager)
    {
      // Repeat calls are no-ops; the flag is set only after handlers are attached, so a throw
      // midway lets setup run again.
      if (hasBeenSetup)
      {
        return;
      }

      var jobs = SingletonBase<DownloadClient>.Instance.GetDownloadingJobsOfType(DownloadClient.DownloadType.GameDownload);

      // Get game status for each download that is running
      foreach (string job in jobs)
      {
        GetOrInitializeGameStatus(job, engineManager);
      }

      // Jobs found at startup always get Unity-engine launchers.
      AddEventHandlersToDownloads(engineManager, true);

      hasBeenSetup = true;
    }

    /// <summary>
    /// Each call adds handlers to every running game BITS job, including jobs handled by earlier
    /// calls.
    /// </summary>
    public void AddEventHandlersToDownloads(GameEngineManager engineManager, Boolean unityEngine)
    {
      var jobs = SingletonBase<DownloadClient>.Instance
        .GetDownloadingBitsJobsOfType(DownloadClient.DownloadType.GameDownload);

      // Add event handlers to any downloads that are running since the store was initialized
      foreach (BitsJob job in jobs)
      {
        // The status key comes from the job's display name via BITSDownloadJob.GetDownloadName.
        var gameStatus = GetOrInitializeGameStatus(BITSDownloadJob.GetDownloadName(job.DisplayName), engineManager);
        gameStatus.AddDownloadHandlers(engineManager, GameEngineManager.CreateGameLauncher(unityEngine), job);
      }
    }

    public IEnumerable<string> GetCurrentDownloads()
    {
      // The Downloading filter is evaluated lazily, when the result is enumerated, not when this
      // returns.
      return gameStatusMap.Values.AsEnumerable().Where((GameStatus gameStatus) =>
      {
        return gameStatus.State == GameStatus.GameState.Downloading;
      }).Select((GameStatus gameStatus) =>
      {
        return gameStatus.GameId;
      });
    }

    public void CancelDownload(string gameId)
    {
      // Unknown ids are ignored; no status is created just to cancel.
      if (gameStatusMap.TryGetValue(gameId, out GameStatus gameStatus))
      {
        gameStatus.CancelDownload();
      }
    }
  }
}
