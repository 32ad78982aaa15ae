/*
 * Hosts the embedded browser control together with native game engine panels, and connects
 * page-script bridge events, browser events and game download events to navigation, game launching
 * and screenshot uploads. Initialize builds the browser, subscribes to the bridge and the browser,
 * and sets up a lazily created GameEngineManager, so it has to run before the other members do
 * their work. Every address change goes through BrowserAddressChanged. That method drives the
 * logout sequence, checks the address against the whitelist, and either allows the page or shows
 * an error page, opens the address externally and returns to the canvas page. Game starts, whether
 * from the page, a cold-start launch file or a debug file dialog, all end in the shared GameEngine
 * instance, which is initialized on first use with this view as host.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace AlveVik
{
    /// <summary>
    /// Members that dereference GameEngine, ScreenShotQueue or the bridge managers without a null
    /// check throw until Initialize has run; members guarded on chromeBrowser do nothing instead.
    /// </summary>
    public class MainView : Control
    {
        private const int NewUiBluebarHeight = 48;

        /// <summary>
        /// Key passed to GKManager.GetGK; when it returns true, BrowserAddressChanged follows a
        /// redirect link and loads its target if that target is whitelisted.
        /// </summary>
        private const string RedirectCrawl = "gameroom_redirect_crawl";
        /// <summary>
        /// Skips the whitelist check for the next address change and is cleared by that change;
        /// IgnoreWhitelistAlways is never cleared in this class.
        /// </summary>
        public static bool IgnoreWhitelistOnce { get; set; }
        public static bool IgnoreWhitelistAlways { get; set; }

        private ManagedChromeBrowser chromeBrowser;
        private NavigationJSBridgeManager navigationJsBridgeManager;
        private GameManagementJSBridgeManager gameManagementJsBridgeManager;
        /// <summary>
        /// Set at the start of BrowserAddressChanged and read by the wrappers from
        /// AddBrowserNavigationHandler. Those wrappers are subscribed after BrowserAddressChanged,
        /// so they see the value for the current change.
        /// </summary>
        private bool addressChangeIsDifferentAddress;
        private string previousBrowserAddress;
        /// <summary>
        /// True from Logout until the login page address is reached; while true,
        /// BrowserAddressChanged keeps navigating back to the logout URL.
        /// </summary>
        private bool tryingToLogOut;

        #region Properties

        public MainForm MainForm { get; private set; }

        public Lazy<GameEngineManager> GameEngine { get; private set; }

        public ScreenshotUploadQueue ScreenShotQueue { get; private set; }

        /// <summary>
        /// Returns an empty string before Initialize, whereas Address below returns null.
        /// </summary>
        public string CurrentBrowserAddress
        {
            get
            {
                if (chromeBrowser == null)
                {
                    return string.Empty;
                }
                return chromeBrowser.Address;
            }
        }

        public string Address => chromeBrowser?.Address;

        #endregion

        public event EventHandler SplashScreenHideRequested;
        public event EventHandler FrameLoadEnd;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler EnginePanelActivated;
        public event EventHandler HideProgressBarRequested;
        public event EventHandler DisableHideOnCloseRequested;

        /// <summary>
        /// Forwarded only to a browser that already exists; a value set before Initialize stays on
        /// this control alone.
        /// </summary>
        public override Size MinimumSize
        {
            get => base.MinimumSize;
            set
            {
                base.MinimumSize = value;
                if (chromeBrowser != null)
                {
                    chromeBrowser.MinimumSize = value;
                }
            }
        }

        public bool IsLoading => chromeBrowser != null && chromeBrowser.IsLoading;

        /// <summary>
        /// Bridge events that touch UI or game state are moved to the UI thread with
        /// SafeBeginInvoke, while the security model and zoom calls run on the thread that raised
        /// the event. A finished main-frame load both hides the splash screen and is re-raised as
        /// FrameLoadEnd.
        /// </summary>
        public void Initialize(JSBridgeManager jsBridge, string startupUrl, MainForm mainForm)
        {
            MainForm = mainForm;
            // The engine manager is created on the first read of GameEngine.Value, and
            // CreateGameEngineManager wires its events at that moment.
            GameEngine = new Lazy<GameEngineManager>(CreateGameEngineManager);
            this.navigationJsBridgeManager = jsBridge.NavigationJSBridgeManager;
            gameManagementJsBridgeManager = jsBridge.GameManagementJSBridgeManager;
            this.navigationJsBridgeManager.HideSplashScreen += HideSplashScreen;
            this.navigationJsBridgeManager.RefreshGame += (sender, e) => this.SafeBeginInvoke(RefreshGameCalled);
            this.navigationJsBridgeManager.SetStandaloneSecurityModel += (sender, e) => UnityGameLauncher.SetSecurityModel(e.Value);
            this.navigationJsBridgeManager.PlayStandaloneGame += (sender, e) => this.SafeBeginInvoke(() => PlayCampfireStandaloneGame(e.GameId, e.Version, e.DownloadUrl, e.PremiumProductId, e.DownloadType, e.UnityEngine));
            this.navigationJsBridgeManager.Logout += (sender, e) => this.SafeBeginInvoke(Logout);
            this.navigationJsBridgeManager.DebugCampfire += (sender, e) => this.SafeBeginInvoke(DebugCampfire);
            this.navigationJsBridgeManager.DebugGenericGame += (sender, e) => this.SafeBeginInvoke(DebugGenericGame);
            this.navigationJsBridgeManager.Zoom += (sender, e) => Zoom(e.Value);

            chromeBrowser = ManagedChromeBrowser.Create(startupUrl, jsBridge);

            chromeBrowser.LoadErrorRetryFailed += LoadError;
            chromeBrowser.AddressChanged += BrowserAddressChanged;
            chromeBrowser.BrowserCrashed += (sender, e) => LoadPageCrashedPage(e.Value);
            chromeBrowser.JsDialogHandler = new JSDialogHandlerOverride();
            chromeBrowser.FrameLoadEndCompleted += (sender, e) =>
            {
                HideSplashScreen(sender, e);
                FrameLoadEnd?.Invoke(sender, EventArgs.Empty);
            };

            chromeBrowser.LoadingStateChanged += (sender, e) => LoadingStateChanged?.Invoke(sender, e);

            // Subscribes the initialization log only while EventHistory records no earlier
            // initialization; the flag is set when the event fires.
            if (!EventHistory.BrowserHasBeenInitialized)
            {
                chromeBrowser.IsBrowserInitializedChanged += (object sender, IsBrowserInitializedChangedEventArgs e) =>
                {
                    EventHistory.BrowserHasBeenInitialized = true;
                    SingletonBase<LoggingManager>.Instance.LogEndingEventLog(EventHistory.OpenedAppLog, "games_desktop_browser_initialized");
                };
            }

            Margin = new Padding(0);
            chromeBrowser.Dock = DockStyle.Fill;
            Controls.Add(chromeBrowser);
            chromeBrowser.BringToFront();
            ScreenShotQueue = new ScreenshotUploadQueue(mainForm);

            GameEnvironment.OnCurrentGameIdChange += OnGameIdChange;
            KeyPress += HandleKeyPress;

            // Stores this instance in a static property, so the view initialized most recently is
            // the one that helper sees.
            LGSProcHelper.MainView = this;
        }

        /// <summary>
        /// A null, empty or "0" id clears the screenshot session. Any other id starts a new session
        /// request whose result replaces the session when it arrives.
        /// </summary>
        private void OnGameIdChange(object sender, CurrentGameIdChangeEventArgs args)
        {
            if(string.IsNullOrEmpty(args.GameId) || args.GameId.Equals("0"))
            {
                ScreenShotQueue.SetGameSession(null);
            }
            else
            {
                GameSessionController controller = new GameSessionController(args.GameId);
                controller.OnGameSessionCreated += OnSessionChange;
                controller.StartRequest();
            }
        }

        /// <summary>
        /// The handler detaches itself after the first session, so each controller updates the
        /// queue at most once.
        /// </summary>
        private void OnSessionChange(GameSessionController controller, GameSession session)
        {
            ScreenShotQueue.SetGameSession(session);

            //cleanup
            controller.OnGameSessionCreated -= OnSessionChange;
        }

        /// <summary>
        /// Reading GameEngine.Value here creates and wires the engine manager before the store's
        /// initial setup receives it.
        /// </summary>
        public void InitializeGameStore()
        {
            SingletonBase<GameStore>.Instance.GameDownloadUpdate += UpdateGameDownloadProgress;
            SingletonBase<GameStore>.Instance.GameDownloadFailed += OnGameDownloadFailed;
            SingletonBase<GameStore>.Instance.InitialSetup(GameEngine.Value);
        }

        ///<summary>
        /// Hide loading splash and fade in Browser.
        ///</summary>
        private void HideSplashScreen(object sender, EventArgs e)
        {
            // ColdStart is read before the event is raised, so a subscriber that changes it does
            // not affect this call. This method runs on every finished main-frame load, not only
            // the first.
            bool coldStart = MainForm.ColdStart;
            SplashScreenHideRequested?.Invoke(this, EventArgs.Empty);

            if (coldStart)
            {
                this.SafeBeginInvoke(async () =>
                {
                    var scheme = ArgumentHelper.GetLaunchScheme();
                    string localGameFile = await SchemeHelper.GenLocalLaunchFile(scheme);
                    // LaunchLocalGame returns without effect when the generated launch file path
                    // is null.
                    LaunchLocalGame(localGameFile, GameEngineManager.CreateGameLauncher(true));
                });
            }
        }

        public void SetBrowserFocus()
        {
            this.chromeBrowser?.Focus();
        }

        #region GameEnginePanel

        /// <summary>
        /// Shrinks the browser to a top strip first and then shows the engine panel in the space
        /// left below it.
        /// </summary>
        public void ActivateEnginePanel(GameEngineManager engineManager)
        {
            var panel = engineManager.HostPanel;
            TransformBrowserToBluebar();
            panel.Visible = true;
            EnginePanelActivated?.Invoke(this, EventArgs.Empty);
        }

        public void DeactivateEnginePanel(GameEngineManager engineManager)
        {
            engineManager.HostPanel.Visible = false;
            TransformBrowserToNormal();
        }

        #endregion

        #region Browser Transformations

        private void HandleKeyPress(object sender, KeyPressEventArgs e)
        {
            // escape key
            if (27 == e.KeyChar)
            {
                // Leaves page fullscreen by running script in the page; the browser must already
                // exist because there is no null check.
                chromeBrowser.ExecuteScriptAsync(@"document.webkitExitFullscreen();");
            }
        }

        public void TransformBrowserToNormal()
        {
            if (chromeBrowser != null)
            {
                chromeBrowser.Dock = DockStyle.Fill;
            }
        }

        /// <summary>
        /// Docked at the top, the browser leaves GetNativeGamePlayArea the space below it.
        /// </summary>
        public void TransformBrowserToBluebar()
        {
            if (chromeBrowser != null)
            {
                chromeBrowser.Dock = DockStyle.Top;

                // Adjust bluebar position if we are in scaling mode
                float scaleFactor = DPIHelper.GetDPIScale(this);
                // The height is divided by the DPI scale and truncated: at scale 1.0 it stays 48,
                // at 1.5 it is 32, and at 1.25 it is 38.4 truncated to 38.
                chromeBrowser.Height = (int)(NewUiBluebarHeight / scaleFactor);
            }
        }

        #endregion

        #region Native Game Managment
        public void GameEnterFullscreen()
        {
            GameEngine.Value.EnterFullscreen();
        }

        public void ToggleGameFullscreenHotKeyPressed(bool mainFormHasFocus)
        {
            GameEngine.Value.ToggleGameFullscreenHotKeyPressed(mainFormHasFocus);
        }

        /// <summary>
        /// Web games are captured on the main form's thread through a callback that may deliver
        /// null. Native games are captured synchronously on the calling thread. Non-null shots are
        /// saved locally before they are queued or uploaded.
        /// </summary>
        public void TakeGameScreenshot(bool isWebGame, int width)
        {
            if (isWebGame)
            {
                MainForm.Invoke(new Action(() => 
                ScreenShooter.TakeWebScreenshot(chromeBrowser, (shot)=>
                    {
                        if (shot != null)
                        {
                            shot.SaveLocally();
                            ScreenShotQueue.QueueOrUploadScreenshot(shot, width);
                        }
                    })));
                return;
            }

            ScreenShot localShot = GameEngine.Value.TakeScreenshot();
            if (localShot != null)
            {
                localShot.SaveLocally();
                ScreenShotQueue.QueueOrUploadScreenshot(localShot, width);
            }
        }

        public void ResizeCampfirePanel()
        {
            GameEngine.Value.ResizePanel();
        }

        #endregion

        #region Engine & Browser
        /// <summary>
        /// Runs in this order: record whether the address changed, handle the progress bar, apply
        /// the whitelist bypass, continue any logout, and then allow a whitelisted address, follow
        /// a whitelisted redirect, or reject the address.
        /// </summary>
        private void BrowserAddressChanged(object sender, AddressChangedEventArgs e)
        {
            addressChangeIsDifferentAddress = previousBrowserAddress != e.Address;

            // The progress bar is hidden only when the new address contains /gameroom and either
            // this is the first address or the previous one also contained /gameroom. Moving from
            // another page into /gameroom does not hide it.
            if (previousBrowserAddress == null || previousBrowserAddress.Contains("/gameroom"))
            {
                if (e.Address.Contains("/gameroom"))
                {
                    HideProgressBarRequested?.Invoke(this, EventArgs.Empty);
                }
            }
            previousBrowserAddress = e.Address;

            /* Determine whether or not to ignore address whitelist checks right now.
             * If not, load error page, return HTTP_FORBIDDEN, and prompt user to open unapproved url in browser.
             */
            if (IgnoreWhitelistOnce || IgnoreWhitelistAlways)
            {
                IgnoreWhitelistOnce = false;
                return;
            }

            // Without network the logout steps are skipped, and the flag stays set until a later
            // change happens while online.
            if (tryingToLogOut && RequestHelper.NetworkAvailable)
            {
                if (e.Address.Contains("facebook.com/login.php"))
                {
                    DisableHideOnCloseRequested?.Invoke(this, EventArgs.Empty);
                    ProfileInformation.Clear();
                    tryingToLogOut = false;
                }
                else
                {
                    // Each non-login address reached during logout loads the logout URL again, and
                    // the whitelist check below still runs for that same address.
                    LoadBrowserPage(ProfileInformation.LogOutUrl);
                }
            }

            if (SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(e.Address))
                return;

            // in very limited cases, redirect links should be followed to go to whitelisted pages
            if (SingletonBase<GKManager>.Instance.GetGK(RedirectCrawl))
            {
                var targetString = UriHelper.FollowRedirectLink(new Uri(e.Address));
                if (SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(targetString))
                {
                    LoadBrowserPage(targetString);
                    return;
                }
            }

            // A rejected address is replaced by the local error page and then by a navigation to
            // the canvas URL.
            chromeBrowser.LoadHtml(File.ReadAllText(FileHelper.LoadErrorPage), FileHelper.LoadErrorPage);

            // During logout the rejected address is not opened in the system browser.
            if (!tryingToLogOut)
            {
                RequestHelper.LaunchUrlInDefaultBrowser(e.Address);
            }

            LoadBrowserPage(RequestHelper.GetCanvasUrl("", true));
        }
        #endregion

        #region Public

        /// <summary>
        /// With no logout URL known nothing happens, and the flag is not set.
        /// </summary>
        public void Logout()
        {
            if (ProfileInformation.LogOutUrl == null)
            {
                return;
            }

            tryingToLogOut = true;
            LoadBrowserPage(ProfileInformation.LogOutUrl);
        }

        public void LoadErrorPage()
        {
            this.chromeBrowser?.LoadErrorPage();
        }

        public void LoadBrowserPage(string url)
        {
            this.chromeBrowser?.LoadBrowserPage(url);
        }

        /// <summary>
        /// Raised by the browser only after its load retries have run out; it hides the splash
        /// screen so the error page stays visible.
        /// </summary>
        public void LoadError(object sender, LoadErrorEventArgs loadErrorArgs)
        {
            SplashScreenHideRequested?.Invoke(sender, EventArgs.Empty);
            SingletonBase<LoggingManager>.Instance.LogLoadError(loadErrorArgs.ErrorCode);
        }
        public void Zoom(int zoomDirection)
        {
            chromeBrowser?.Zoom(zoomDirection);
        }

        public void Reload()
        {
            chromeBrowser?.Reload(); // copy local reference in case chromeBrowser changes between check and reload
        }

        public void LoadHomePage()
        {
            chromeBrowser?.Load(RequestHelper.HomeUrl);
        }

        public void PlayCampfireStandaloneGame(string gameId, string version, string downloadUrl, string premiumProductId, BundleType bundleType, bool unityEngine)
        {
            PlayNativeGame(gameId, version, downloadUrl, premiumProductId, bundleType, GameEngine.Value, GameEngineManager.CreateGameLauncher(unityEngine));    
        }

        /// <summary>
        /// The premium product id is assigned even when the requested game is already running, and
        /// in that case the method returns without preparing the game. Otherwise preparation runs
        /// only after the engine reports that any running game has exited.
        /// </summary>
        public void PlayNativeGame(string gameId, string version, string downloadUrl, string premiumProductId, BundleType bundleType, GameEngineManager engineManager, IGameLauncher gameLauncher)
        {
            SingletonBase<LoggingManager>.Instance.LogNativeGameState("play_game_start", gameId);

            InitializeEngine(engineManager);
            engineManager.PremiumProductId = premiumProductId;

            if(engineManager.RunningGameId == gameId)
            {
                return;
            }

            engineManager.WaitForRunningGameToExit(gameId, () =>
            {
                GameStatus status = SingletonBase<GameStore>.Instance.GetOrInitializeGameStatus(gameId);
                status.PrepareGame(version, downloadUrl, bundleType, engineManager, gameLauncher);
            });
        }

        /// <summary>
        /// Covers the control below the browser's current height; for example, a height of 600 with
        /// a 32-pixel browser gives Rectangle(0, 32, Width, 568). When the browser fills the
        /// control, the height is zero.
        /// </summary>
        public Rectangle GetNativeGamePlayArea()
        {
            if (chromeBrowser != null)
            {
                return new Rectangle(0, chromeBrowser.Height, Width, Height - chromeBrowser.Height);
            }
            return Rectangle.Empty;
        }

        public void AddEnginePanel(Panel enginePanel)
        {
            Controls.Add(enginePanel);
        }

        /// <summary>
        /// Relies on Create having installed a MelvaLixHandler as the focus handler.
        /// </summary>
        public void SubscribeToMainBrowserGotFocus(EventHandler handler)
        {
            if (chromeBrowser == null)
            {
                return;
            }
            (chromeBrowser.FocusHandler as MelvaLixHandler).BrowserGotFocus += handler;
        }

        /// <summary>
        /// Returns the wrapper rather than the given handler, and the caller must pass that
        /// returned value to RemoveBrowserNavigationHandler to unsubscribe. When onSameAddress is
        /// false, the handler runs only when the address differs from the previous one. Returns
        /// null when no browser exists.
        /// </summary>
        public EventHandler<AddressChangedEventArgs> AddBrowserNavigationHandler(EventHandler<AddressChangedEventArgs> handler, bool onSameAddress = false)
        {
            EventHandler<AddressChangedEventArgs> sameAddressHandler = (sender, e) =>
            {
                if (onSameAddress || addressChangeIsDifferentAddress)
                {
                    handler(sender, e);
                }
            };

            if (chromeBrowser == null)
            {
                return null;
            }

            chromeBrowser.AddressChanged += sameAddressHandler;
            return sameAddressHandler;
        }

        public void RemoveBrowserNavigationHandler(EventHandler<AddressChangedEventArgs> handler)
        {
            if (chromeBrowser != null)
            {
                chromeBrowser.AddressChanged -= handler;
            }
        }

        public bool CallConnectionErrorCallback(bool available)
        {
            return this.navigationJsBridgeManager.CallConnectionErrorCallback(available);
        }

        public bool IsNativeGameRunning()
        {
            return GameEngine.Value.IsGameRunning();
        }

        public void ShowDevTools()
        {
            chromeBrowser?.ShowDevTools();
        }

        /// <summary>
        /// A running game is told about a browser navigation with null arguments; when no game is
        /// running, nothing happens.
        /// </summary>
        public void RefreshGameCalled()
        {
            if (GameEngine.Value.IsGameRunning())
            {
                this.GameEngine.Value.MainFormBrowserNavigation(null, null);
            }
        }

        /// <summary>
        /// A game id such as "123" adds type=app_crashed and app_id=123; a null, empty or "0" id
        /// adds only type=render_crashed.
        /// </summary>
        public void LoadPageCrashedPage(string gameId)
        {
            UriBuilder builder = new UriBuilder(RequestHelper.RenderProcessTerminatedUrl);
            if(!string.IsNullOrEmpty(gameId) && gameId != "0")
            {
                builder.SetQueryParameter("type", "app_crashed");
                builder.SetQueryParameter("app_id", gameId);
            }
            else
            {
                builder.SetQueryParameter("type", "render_crashed");
            }
            LoadBrowserPage(builder.ToString());
        }

        /// <summary>
        /// A null path is ignored; otherwise the shared engine is initialized on first use before
        /// the game is started from that path.
        /// </summary>
        public void LaunchLocalGame(string executablePath, IGameLauncher gameLauncher)
        {
            if (executablePath == null) return;
            InitializeEngine(GameEngine.Value);
            GameEngine.Value.RunGameFromPath(gameLauncher, executablePath);
        }

        #endregion

        #region Extern
        private void UpdateGameDownloadProgress(object sender, GameDownloadProgressEventArgs e)
        {
            gameManagementJsBridgeManager.CallGameDownloadProgressCallback(e.GameId, e.BytesDownloaded, e.TotalBytesToDownload, e.Phase);
        }

        public void UpdateDownloadProgress(string gameId, long bytesDownloaded, long totalBytesToDownload)
        {
            gameManagementJsBridgeManager.CallGameDownloadProgressCallback(gameId, bytesDownloaded, totalBytesToDownload, null);
        }

        public void CallLocalLibraryChangeCallback()
        {
            gameManagementJsBridgeManager.CallLocalLibraryChangeCallback();
        }

        /// <summary>
        /// A game counts as running only if the engine reports it and a RunningGameId is set;
        /// otherwise an empty id is sent with false.
        /// </summary>
        public void CallGameIsRunningCallback()
        {
            bool running = this.GameEngine.Value.IsGameRunning() && !string.IsNullOrEmpty(this.GameEngine.Value.RunningGameId);
            string gameId = running ? this.GameEngine.Value.RunningGameId : string.Empty;
            gameManagementJsBridgeManager.CallGameIsRunningCallback(gameId, running);
        }
        #endregion



        /// <summary>
        /// Unsubscribes from the static game-id event first, so GameEnvironment no longer calls
        /// into this view, and then removes and disposes the browser.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            GameEnvironment.OnCurrentGameIdChange -= OnGameIdChange;
            if (chromeBrowser != null)
            {
                Controls.Remove(chromeBrowser);
                chromeBrowser?.Dispose();
                chromeBrowser = null;
            }

            base.Dispose(disposing);
        }

        #region Dev
        /// <summary>
        /// If the downloaded game is the current game, it is started, and start failures are logged
        /// rather than thrown. Otherwise the user and the page are told that the download finished.
        /// </summary>
        private void NativeGameDownloadFinished(string gameId, string version, IGameLauncher gameLauncher)
        {
            if(GameEnvironment.GameIsCurrentGame(gameId))
            {
                try
                {
                    GameEngine.Value.RunGame(gameId, version, gameLauncher);
                }
                catch(Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e);
                }
            }
            else
            {
                SingletonBase<NotificationManager>.Instance.GameDownloadFinished(gameId);
                gameManagementJsBridgeManager.CallGameDownloadFinishedCallback(gameId);
            }
        }

        /// <summary>
        /// Makes engine initialization idempotent, so repeated launches do not initialize the
        /// engine twice.
        /// </summary>
        private void InitializeEngine(GameEngineManager engineManager)
        {
            if (!engineManager.Initialized)
            {
                engineManager.Initialize(this);
            }
        }


        private void DebugGenericGame()
        {
            DebugNativeGame(GameEngineManager.CreateGameLauncher(false));
        }

        private void DebugCampfire()
        {
            DebugNativeGame(GameEngineManager.CreateGameLauncher(true));
        }

        /// <summary>
        /// Cancelling the file dialog launches nothing.
        /// </summary>
        private void DebugNativeGame(IGameLauncher gameLauncher)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            if (fileDialog.ShowDialog() != DialogResult.OK)
                return;
            LaunchLocalGame(fileDialog.FileName, gameLauncher);
        }
        #endregion

        /// <summary>
        /// The page's library callback runs after either branch of NativeGameDownloadFinished.
        /// </summary>
        private void OnGameDownloaded(object sender, GameDownloadCompleteEventArgs args)
        {
            NativeGameDownloadFinished(args.GameId, args.Version, args.GameLauncher);
            CallLocalLibraryChangeCallback();
        }

        /// <summary>
        /// Serves as the Lazy factory; a game initializing is re-raised as FrameLoadEnd with this
        /// view as sender, and a game crash loads the crash page.
        /// </summary>
        private GameEngineManager CreateGameEngineManager()
        {
            GameEngineManager newManager = new GameEngineManager();
            newManager.GameDownloadCompleted += OnGameDownloaded;
            newManager.GameDownloadFailed += OnGameDownloadFailed;
            newManager.GameInitializing += (sender, args) => FrameLoadEnd?.Invoke(this, args);
            newManager.GameCrashed += (sender, args) => LoadPageCrashedPage(args.Value);
            return newManager;
        }

        /// <summary>
        /// Subscribed to both the game store and the engine manager, so a failure from either
        /// source reloads the current page.
        /// </summary>
        private void OnGameDownloadFailed(object sender, EventArgs e)
        {
            Reload();
        }
    }
}
