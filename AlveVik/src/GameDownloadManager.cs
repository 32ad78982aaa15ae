/*
 * Tracks the ids of games being downloaded and connects game downloads to the download client.
 * DownloadGame starts a foreground job whose progress callback updates the main form. On
 * completion the id is dropped and the game goes to the engine manager for unpacking; on failure
 * the id is dropped and the failure logged. Initialize must run first, since it creates the
 * dictionary every other member uses.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using SharpBits.Base;

namespace AlveVik
{
	class GameDownloadManager : SingletonBase<GameDownloadManager>
	{
		MainForm _mainForm;
		/// <summary>
		/// Used as a thread-safe set: keys are game ids and the values are always 0.
		/// </summary>
		ConcurrentDictionary<string, byte> _currentlyDownloadingAppIDs;

		public bool Initialized {
			get;
			protected set;
		}

		public void Initialize(MainForm mainForm)
		{
			_mainForm = mainForm;
			Initialized = true;
			_currentlyDownloadingAppIDs = new ConcurrentDictionary<string, byte>();
		}

		/// <summary>
		/// Re-adds the ids of game download jobs the client already holds, so they appear in
		/// GetCurrentDownloads.
		/// </summary>
		public void InitializeExistingDownloadingGames()
		{
			List<string> gamesOfTypeGameDownload = DownloadClient.Instance.GetDownloadingJobsOfType (DownloadClient.DownloadType.GameDownload);
			if (gamesOfTypeGameDownload != null) {
				foreach (string gameID in gamesOfTypeGameDownload) {
					_currentlyDownloadingAppIDs.TryAdd (gameID, 0);
				}
			}
		}

		/// <summary>
		/// Returns null when no job exists for the id; otherwise it returns the handler, which the
		/// caller passes back to RemoveDownloadProgressEventHandler.
		/// </summary>
		public EventHandler<JobNotificationEventArgs> AddDownloadProgressEventHandler(string gameId, Action<long, long> callback)
		{
			DownloadJob downloadingJob;
			bool isDownloadingAlready = DownloadClient.Instance.IsDownloadAlreadyOccurring(gameId, out downloadingJob);
			if (!isDownloadingAlready) {
				return null;
			}

			return downloadingJob.AddDownloadProgressEventHandler (callback);
		}

		public void RemoveDownloadProgressEventHandler(string gameId, EventHandler<JobNotificationEventArgs> eventHandler)
		{
			DownloadJob downloadingJob;
			bool isDownloadingAlready = DownloadClient.Instance.IsDownloadAlreadyOccurring(gameId, out downloadingJob);
			if (!isDownloadingAlready) {
				return;
			}

			downloadingJob.RemoveJobHandler (eventHandler);
		}

		public void DownloadGame(string downloadUrl, string gameId, string version, GameEngineManager engineManager)
		{
			try {
				string downloadPath = engineManager.GetFileDownloadPath (gameId, version);
				LoggingManager.Instance.LogNativeGameState ("game_download_start", gameId);
				bool canDownload = DownloadClient.Instance.Download(DownloadClient.DownloadType.GameDownload, gameId, downloadUrl, downloadPath, JobPriority.Foreground,
					(long bytesDownloaded, long totalBytesToDownload) => { HandleDownloadProgressChanged (gameId, bytesDownloaded, totalBytesToDownload); },
					(string downloadGameId) => { HandleDownloadFileCompleted (downloadGameId, version, engineManager); },
					(string downloadGameId) => { RemoveDownloadID (downloadGameId); LoggingManager.Instance.LogNativeGameState ("game_download_failed", downloadGameId); }
				);

				// The id is tracked only if the client accepted the job; exceptions are logged,
				// not thrown.
				if (canDownload) {
					_currentlyDownloadingAppIDs.TryAdd (gameId, 0);
				}
			} catch (Exception e) {
				LoggingManager.Instance.LogException (e, true, false);
			}
		}

		void HandleDownloadProgressChanged(string gameId, long bytesDownloaded, long totalBytesToDownload)
		{
			MainForm.SafeBeginInvoke(() => { _mainForm.UpdateDownloadProgress(gameId, bytesDownloaded, totalBytesToDownload); });
		}

		void HandleDownloadFileCompleted(string gameId, string version, GameEngineManager engineManager)
		{
			byte value;
			// The id is dropped before unpacking starts, so the game no longer counts as
			// downloading during extraction.
			_currentlyDownloadingAppIDs.TryRemove (gameId, out value);
			LoggingManager.Instance.LogNativeGameState ("game_download_finished", gameId);
			engineManager.HandleGameDownloadCompleted (gameId, version);
		}

		public IEnumerable<string> GetCurrentDownloads()
		{
			if (Initialized) {
				return _currentlyDownloadingAppIDs.Keys;
			}
			// Before Initialize this is null, not an empty sequence.
			return null;
		}

		public void RemoveDownloadID(string appID)
		{
			byte garbage;
			_currentlyDownloadingAppIDs.TryRemove(appID, out garbage);
		}

		public void AddDownloadID(string gameID)
		{
			_currentlyDownloadingAppIDs.TryAdd (gameID, 0);
		}
	}
}
