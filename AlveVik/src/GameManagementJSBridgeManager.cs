using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CefSharp;
using Newtonsoft.Json;
using AlveVik.SegmentedDownload;

namespace AlveVik
{
    /// <summary>
    /// The page's side of native games: the local library (downloads, progress, disk usage, cancel and
    /// delete), the running game (fullscreen, screenshots), payments and livestreaming. The page hands
    /// in its callbacks, and the program calls them through JSBridgeManager.ExecuteCallbackIfValid.
    /// </summary>
    public class GameManagementJSBridgeManager
    {
        private readonly MainView mainView;

        private IJavascriptCallback gameDownloadProgressCallback;
        private IJavascriptCallback gameDownloadFinishedCallback;
        private IJavascriptCallback gameIsRunningCallback;
        private IJavascriptCallback gamePurchaseSuccessCallback;
        private IJavascriptCallback wentLiveCallback;
        private IJavascriptCallback cancelledLiveDialogCallback;
        private IJavascriptCallback libraryChangeCallback;

        private readonly object libraryWatcherLock = new object();
        private FileSystemWatcher libraryWatcher;

        /// <summary>The last progress reported for each game being downloaded, for getDownloadProgress.</summary>
        private readonly ConcurrentDictionary<string, GameDownloadProgressEventArgs> downloadProgress =
            new ConcurrentDictionary<string, GameDownloadProgressEventArgs>();

        public GameManagementJSBridgeManager(MainView mainView)
        {
            this.mainView = mainView;
        }

        #region Calls into the page

        /// <summary>Tells the page that the local library changed; false when it gave no usable callback.</summary>
        public bool CallLocalLibraryChangeCallback()
        {
            return JSBridgeManager.ExecuteCallbackIfValid(libraryChangeCallback);
        }

        /// <summary>
        /// The same, for a change seen by the library watcher; once the page's callback is gone, the
        /// watcher is stopped.
        /// </summary>
        public void CallLocalLibraryChangeCallback(FileSystemWatcher watcher)
        {
            if (CallLocalLibraryChangeCallback())
            {
                return;
            }

            lock (libraryWatcherLock)
            {
                if (libraryWatcher == watcher)
                {
                    libraryWatcher = null;
                }
            }
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }

        public void CallGameDownloadFinishedCallback(string gameId)
        {
            downloadProgress.TryRemove(gameId, out _);
            JSBridgeManager.ExecuteCallbackIfValid(gameDownloadFinishedCallback, gameId);
        }

        public void CallGameDownloadProgressCallback(string gameId, long bytesDownloaded, long totalBytesToDownload, string phase)
        {
            downloadProgress[gameId] = new GameDownloadProgressEventArgs(gameId, bytesDownloaded, totalBytesToDownload, phase);
            JSBridgeManager.ExecuteCallbackIfValid(gameDownloadProgressCallback, gameId, bytesDownloaded, totalBytesToDownload, phase);
        }

        public void CallGameIsRunningCallback(string gameId, bool running)
        {
            JSBridgeManager.ExecuteCallbackIfValid(gameIsRunningCallback, gameId, running);
        }

        #endregion

        #region Callbacks the page provides

        public void provideGameDownloadProgressCallback(object callback)
        {
            gameDownloadProgressCallback = callback as IJavascriptCallback;
        }

        public void provideGameDownloadFinishedCallback(object callback)
        {
            gameDownloadFinishedCallback = callback as IJavascriptCallback;
        }

        public void provideGameIsRunningCallback(object callback)
        {
            gameIsRunningCallback = callback as IJavascriptCallback;
        }

        public void provideGamePurchaseSuccessCallback(object callback)
        {
            gamePurchaseSuccessCallback = callback as IJavascriptCallback;
        }

        /// <summary>Answers at once whether this machine can capture its output for a livestream.</summary>
        public void provideSupportsLivestreamingCallback(object callback)
        {
            JSBridgeManager.ExecuteCallbackIfValid(callback as IJavascriptCallback, LGSProcHelper.CanDuplicateOutput());
        }

        public void provideWentLiveCallback(object callback)
        {
            wentLiveCallback = callback as IJavascriptCallback;
        }

        /// <summary>
        /// Called when the go-live dialogs are cancelled, and, as LGSProcHelper's StreamCloseCallback,
        /// when the livestream ends: either way the user is not live.
        /// </summary>
        public void provideCancelledLiveDialogCallback(object callback)
        {
            cancelledLiveDialogCallback = callback as IJavascriptCallback;
            LGSProcHelper.StreamCloseCallback = cancelledLiveDialogCallback;
        }

        #endregion

        #region Library queries

        /// <summary>
        /// Keeps the callback for library changes (CallLocalLibraryChangeCallback), and watches the games
        /// folder, so game folders added or removed outside the program reach the page too.
        /// </summary>
        public void callbackOnLibraryChange(object callback, IDictionary<string, object> arguments = null)
        {
            libraryChangeCallback = callback as IJavascriptCallback;
            if (libraryChangeCallback == null)
            {
                return;
            }

            lock (libraryWatcherLock)
            {
                if (libraryWatcher != null)
                {
                    return;
                }

                try
                {
                    FileHelper.CreateDirectory(FileHelper.GamesDirectory);
                    var watcher = new FileSystemWatcher(FileHelper.GamesDirectory)
                    {
                        IncludeSubdirectories = false,
                        NotifyFilter = NotifyFilters.DirectoryName,
                    };
                    FileSystemEventHandler changed = (sender, e) => CallLocalLibraryChangeCallback(watcher);
                    watcher.Created += changed;
                    watcher.Deleted += changed;
                    watcher.Renamed += (sender, e) => CallLocalLibraryChangeCallback(watcher);
                    watcher.EnableRaisingEvents = true;
                    libraryWatcher = watcher;
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                }
            }
        }

        /// <summary>Calls back with a JSON array of the ids of the games being downloaded.</summary>
        public void getDownloadingItems(object callback, IDictionary<string, object> arguments = null)
        {
            var downloading = SingletonBase<GameStore>.Instance.GetCurrentDownloads().ToList();
            JSBridgeManager.ExecuteCallbackIfValid(callback as IJavascriptCallback, JsonConvert.SerializeObject(downloading));
        }

        /// <summary>Calls back with a JSON array of the ids of the games that are downloaded and ready to play.</summary>
        public void getDownloadedItems(object callback, IDictionary<string, object> arguments = null)
        {
            var downloaded = new List<string>();
            var gameDirectories = FileHelper.GetChildDirectories(FileHelper.GamesDirectory) ?? new string[0];
            foreach (var gameDirectory in gameDirectories)
            {
                var gameId = Path.GetFileName(gameDirectory);
                var status = SingletonBase<GameStore>.Instance.GetOrInitializeGameStatus(gameId);
                if (status.State == GameStatus.GameState.Ready && FileHelper.GetChildDirectories(gameDirectory)?.Any(version => FileHelper.GetChildFiles(version)?.Length > 0) == true)
                {
                    downloaded.Add(gameId);
                }
            }

            JSBridgeManager.ExecuteCallbackIfValid(callback as IJavascriptCallback, JsonConvert.SerializeObject(downloaded));
        }

        /// <summary>
        /// Calls back with the game id, the bytes downloaded, the bytes to download and the phase, as the
        /// progress callback does; zeros when no progress was reported for the game.
        /// </summary>
        public void getDownloadProgress(object callback, IDictionary<string, object> arguments)
        {
            var gameId = GetGameId(arguments);
            if (gameId == null)
            {
                return;
            }

            downloadProgress.TryGetValue(gameId, out var progress);
            JSBridgeManager.ExecuteCallbackIfValid(callback as IJavascriptCallback, gameId,
                progress?.BytesDownloaded ?? 0, progress?.TotalBytesToDownload ?? 0, progress?.Phase);
        }

        /// <summary>Calls back with the game id and the megabytes its folder takes on disk.</summary>
        public void getDiskUsage(object callback, IDictionary<string, object> arguments)
        {
            var gameId = GetGameId(arguments);
            if (gameId == null)
            {
                return;
            }

            long bytes = 0;
            var gameDirectory = GameEngineManager.GetGameDirectoryPath(gameId);
            try
            {
                if (FileHelper.DirectoryExists(gameDirectory))
                {
                    bytes = new DirectoryInfo(gameDirectory).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
                }
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }

            JSBridgeManager.ExecuteCallbackIfValid(callback as IJavascriptCallback, gameId, Math.Round(bytes / (1024.0 * 1024.0), 2));
        }

        #endregion

        #region Library actions

        public void cancelGameDownload(IDictionary<string, object> data)
        {
            var gameId = GetGameId(data);
            if (gameId == null)
            {
                return;
            }

            SingletonBase<GameStore>.Instance.CancelDownload(gameId);
            downloadProgress.TryRemove(gameId, out _);
            SingletonBase<LoggingManager>.Instance.LogNativeGameState("game_download_cancelled", gameId);
            CallLocalLibraryChangeCallback();
        }

        /// <summary>
        /// Deletes a game's folder (all its versions), cancelling its download first. The running game's
        /// data is kept.
        /// </summary>
        public void deleteGameData(IDictionary<string, object> data)
        {
            var gameId = GetGameId(data);
            if (gameId == null)
            {
                return;
            }

            var engine = mainView.GameEngine.Value;
            if (engine.RunningGameId == gameId && engine.IsGameRunning())
            {
                return;
            }

            var gameStore = SingletonBase<GameStore>.Instance;
            if (gameStore.GetCurrentDownloads().Contains(gameId))
            {
                gameStore.CancelDownload(gameId);
            }

            // Marked first, so a download finishing meanwhile is not extracted (GameStatus.DownloadFinish).
            gameStore.GetOrInitializeGameStatus(gameId).GameDataDeleted();
            downloadProgress.TryRemove(gameId, out _);

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    var gameDirectory = GameEngineManager.GetGameDirectoryPath(gameId);
                    if (FileHelper.DirectoryExists(gameDirectory))
                    {
                        FileHelper.DeleteDirectory(gameDirectory, true);
                    }
                    SegmentedGameStatus.RemoveDownloadedGame(gameId);
                    SingletonBase<LoggingManager>.Instance.LogNativeGameState("game_data_deleted", gameId);
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                }

                CallLocalLibraryChangeCallback();
            });
        }

        #endregion

        #region Running game

        public void gameEnterFullscreen(IDictionary<string, object> data = null)
        {
            mainView.SafeBeginInvoke(mainView.GameEnterFullscreen);
        }

        public void gameTakeScreenshot(bool isWebGame, int width)
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    mainView.TakeGameScreenshot(isWebGame, width);
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                }
            });
        }

        #endregion

        #region Payments

        /// <summary>
        /// Opens the pay dialog for the purchase the page describes (the dialog's parameters: app_id,
        /// method, action, product, product_id, quantity, quantity_min, quantity_max, request_id,
        /// test_currency, pricepoint_id, developer_payload); a completed purchase is handed to the
        /// purchase-success callback as JSON.
        /// </summary>
        public void showPaymentDialog(IDictionary<string, object> data)
        {
            if (data == null)
            {
                return;
            }

            var payRequest = new PayRequest
            {
                AppId = GetString(data, "app_id") ?? GameEnvironment.CurrentGameId,
                Method = GetString(data, "method") ?? "pay",
                Action = GetString(data, "action") ?? "purchaseitem",
                Product = GetString(data, "product"),
                ProductId = GetString(data, "product_id"),
                Quantity = GetString(data, "quantity"),
                QuantityMin = GetString(data, "quantity_min"),
                QuantityMax = GetString(data, "quantity_max"),
                RequestId = GetString(data, "request_id"),
                TestCurrency = GetString(data, "test_currency"),
                PricepointId = GetString(data, "pricepoint_id"),
                DeveloperPayload = GetString(data, "developer_payload"),
            };

            var mainForm = mainView.MainForm;
            mainForm.SafeBeginInvoke(() =>
            {
                var payResponse = new PayResponse();
                using (var dialog = new SocialPluginBrowserDialog())
                {
                    dialog.PayRequest(mainForm, payRequest, payResponse);
                }

                if (!payResponse.Cancelled && payResponse.Error == null && payResponse.ErrorCode == 0)
                {
                    JSBridgeManager.ExecuteCallbackIfValid(gamePurchaseSuccessCallback, JsonConvert.SerializeObject(payResponse));
                }
            });
        }

        #endregion

        #region Livestream

        /// <summary>
        /// Creates a live broadcast for the current game (live dialog, create phase), starts the
        /// livestream helper on its stream URL, and then lets the user publish it (publish phase). A
        /// cancelled step ends the stream and reaches the cancelled-live callback; a published broadcast
        /// reaches the went-live callback with the broadcast data as JSON.
        /// </summary>
        public void showGoLiveDialog()
        {
            var appId = GameEnvironment.CurrentGameId;
            var mainForm = mainView.MainForm;
            mainForm.SafeBeginInvoke(() =>
            {
                var createResponse = new LiveCreateResponse();
                using (var dialog = new SocialPluginBrowserDialog())
                {
                    dialog.LiveCreateRequest(mainForm, new LiveCreateRequest { AppId = appId }, createResponse);
                }

                if (createResponse.Cancelled || createResponse.Error != null || createResponse.BroadcastData == null)
                {
                    SingletonBase<LoggingManager>.Instance.LogLivestreamState(appId, "create_cancelled", createResponse.Error);
                    JSBridgeManager.ExecuteCallbackIfValid(cancelledLiveDialogCallback);
                    return;
                }

                var broadcastData = createResponse.BroadcastData;
                broadcastData.TryGetValue("secure_stream_url", out var streamUrl);
                if (string.IsNullOrEmpty(streamUrl))
                {
                    broadcastData.TryGetValue("stream_url", out streamUrl);
                }

                bool started;
                try
                {
                    started = LGSProcHelper.StartLGSProc(streamUrl, appId);
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                    started = false;
                }

                if (!started)
                {
                    SingletonBase<LoggingManager>.Instance.LogLivestreamState(appId, "start_failed");
                    StopLivestreamInBackground();
                    return;
                }
                SingletonBase<LoggingManager>.Instance.LogLivestreamState(appId, "started");

                var publishResponse = new PipePacketResponse();
                using (var dialog = new SocialPluginBrowserDialog())
                {
                    dialog.LivePublishRequest(mainForm, new LivePublishRequest { AppId = appId, BroadcastData = broadcastData }, publishResponse);
                }

                if (publishResponse.Cancelled || publishResponse.Error != null)
                {
                    SingletonBase<LoggingManager>.Instance.LogLivestreamState(appId, "publish_cancelled", publishResponse.Error);
                    StopLivestreamInBackground();
                    return;
                }

                SingletonBase<LoggingManager>.Instance.LogLivestreamState(appId, "published");
                JSBridgeManager.ExecuteCallbackIfValid(wentLiveCallback, JsonConvert.SerializeObject(broadcastData));
            });
        }

        public void stopLivestream(IDictionary<string, object> data = null)
        {
            SingletonBase<LoggingManager>.Instance.LogLivestreamState(GameEnvironment.CurrentGameId, "stopped");
            StopLivestreamInBackground();
        }

        /// <summary>
        /// Stops the helper (it is given a few seconds to quit), which also calls the page's stream-close
        /// callback.
        /// </summary>
        private static void StopLivestreamInBackground()
        {
            ThreadPool.QueueUserWorkItem(state => LGSProcHelper.CloseLGSProc(null, null));
        }

        #endregion

        private static string GetGameId(IDictionary<string, object> data)
        {
            var gameId = GetString(data, "gameId");
            return string.IsNullOrEmpty(gameId) ? null : gameId;
        }

        private static string GetString(IDictionary<string, object> data, string key)
        {
            return data?.GetValue<object>(key)?.ToString();
        }
    }
}
