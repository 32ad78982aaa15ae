/*
 * Hosts the client's main window: it builds the browser view and feature panel, turns startup,
 * tray, notification and custom window messages into page loads, and passes background download
 * progress and app update events to the page. The constructor runs startup checks, builds the
 * views only when the launch was not a Windows-startup launch, and queues PostInit on a
 * thread-pool thread. PostInit hooks existing download jobs, starts update polling and schedules
 * removal of old game versions. Closing normally hides the window and disposes the views, and
 * ForceShowApp later rebuilds them through SetupViews. Work from other threads reaches the UI
 * through SafeBeginInvoke or the static SafeBeginInvokeAction, both tied to the form stored in
 * uiThread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using System.Threading;
using System.Collections.Generic;
using SharpBits.Base;
using Microsoft.Win32;
using System.Linq;
using AlveVik.Properties;
using AlveVik.Arcade.AutoUpdate;
using System.Net.NetworkInformation;
using static AlveVik.FileHelper;
using System.Diagnostics.CodeAnalysis;

namespace AlveVik
{
    /// <summary>
    /// The constructor stores every new instance in the static uiThread, so static callbacks such
    /// as NativeNotifClick always reach the most recently constructed form.
    /// </summary>
    public class MainForm : Form
    {

        /// <summary>
        /// Set first thing in the constructor; NativeNotifClick and SafeBeginInvokeAction dispatch
        /// through it, so a form must exist before either is called.
        /// </summary>
        private static MainForm uiThread;

        /// <summary>
        /// True until the first splash hide; HideSplashScreen and ForceShowApp pass it to logging
        /// so the first interaction can be told apart from later reopenings.
        /// </summary>
        public static bool ColdStart = true;
        // Applications should update AllowHideOnClose if they dont want the app to be hidden on closing.
        public static bool AllowHideOnClose = true;

        /// <summary>
        /// Null while the window is closed to the tray: SetupBrowserView creates it, and OnClosing
        /// removes and disposes it, which is why most callers use null-conditional access.
        /// </summary>
        private MainView mainView;
        private FeaturePanel featurePanel;


        private readonly FBSettings settings = SingletonBase<FBSettings>.Instance;
        private ProgressBar progressBar;

        /// <summary>
        /// Tracked separately from splashScreen.Visible; ShowProgressBar checks it so the bar never
        /// appears over the splash.
        /// </summary>
        private bool splashScreenVisible = true;
        /// <summary>
        /// Gates SetVisibleCore. It is false on Windows-startup launches so the form stays hidden,
        /// and ForceShowApp sets it true before calling Show.
        /// </summary>
        private bool allowShowDisplay = false;
        /// <summary>
        /// Becomes true once PostInit has handled existing download jobs; SetupBrowserView checks
        /// it so a view built after that point still gets InitializeGameStore.
        /// </summary>
        private bool downloadClientInitialized = false;

        /// <summary>
        /// One instance for the whole form lifetime, shared by every MainView and FeaturePanel that
        /// is built, so it survives views being disposed and rebuilt.
        /// </summary>
        private readonly FeaturesJSBridgeManager featuresJSBridgeManager = new FeaturesJSBridgeManager();

        // stores the arcade app::/game/GAMEID message string in pieces as recvd by wndproc 
        private string wndProcGameId = string.Empty;
        /// <summary>
        /// Accumulates one character per WM_ARCADESCHEME message until the terminating message
        /// arrives.
        /// </summary>
        private string wndProcArcadeScheme = string.Empty;

        // flags for hotkey handling in-game
        private static readonly HotKey FullscreenToggleHotKey = new HotKey(1u, 13u);

        /// <summary>
        /// Subtracted from panel widths when no native game is running, so overlays don't cover the
        /// page's vertical scrollbar.
        /// </summary>
        private static readonly int ScrollbarWidth = SystemInformation.VerticalScrollBarWidth;

        private const int MarqueeSpeed = 1;
        private const int MarqueeHeight = 5;
        /// <summary>
        /// Passed to FeaturePanel.SetParentSize as the top bar height: 48 while a native game runs,
        /// otherwise 50.
        /// </summary>
        private const int NewUiBluebarHeight = 48;
        private const int BluebarHeight = 50;

        /// <summary>
        /// True while a game is in fullscreen; ForceShowApp returns early so tray clicks or links
        /// cannot bring the hidden window back over the game.
        /// </summary>
        public bool HiddenForFullscreen { get; private set; } = false;

        private PromoModal promoModal;
        private UpdateManager updateManager;

        /// <summary>
        /// The order is required: InitializeComponent must run before SetupViews because the
        /// browser view is added to tablePanel, and the handle must exist before PostInit's
        /// background work calls InvokeRequired.
        /// </summary>
        public MainForm()
        {
            uiThread = this;
            AutoScaleMode = AutoScaleMode.Dpi;
            // Startup checks run before any control is created.
            SingletonBase<StartupProcessor>.Instance.PerformStartupChecks();

            InitializeComponent();

            SchemeHelper.SchemeType schemeType = SchemeHelper.GetSchemeType(ArgumentHelper.GetLaunchScheme());
            // On a Windows-startup launch the views are not built, so mainView stays null until
            // ForceShowApp calls SetupViews.
            allowShowDisplay = schemeType != SchemeHelper.SchemeType.WindowsStartup;

            if (allowShowDisplay)
            {
                SetupViews(RequestHelper.StartupUrlWithArguments);
            }

            SetupProgressBar();
            InitializeNotifyIconContextMenu();

            if (!allowShowDisplay)
            {
                // pre-create a handle so that we can call InvokeRequired later.
                // otherwise, InvokeRequired will return false if called before the window is visible.
                CreateHandle();
            }

            FormClosing += (sender, e) =>
            {
                SingletonBase<LoggingManager>.Instance.LogAppClosed(EventHistory.OpenedAppLog, "games_desktop_closed_app");
                LGSProcHelper.CloseLGSProc(null, null);
            };

            // Debug builds append the version, sandbox and tier to the title; GetTitleBarText
            // later replaces those suffixes.
            if (EnvironmentHelper.IsDebug)
            {
                Text += string.Format(" {0}", Assembly.GetEntryAssembly().GetName().Version);
                Text += string.IsNullOrEmpty(RequestHelper.Sandbox) ? "" : string.Format(", Sandbox: {0}", RequestHelper.Sandbox);
                Text += string.IsNullOrEmpty(RequestHelper.Tier) ? "" : string.Format(", Tier: {0}", RequestHelper.Tier.ToUpper());
            }

            // Debug console commands arrive under the "Debugger" key and are handled by
            // HandleDebuggerMessages.
            MessageProcessor.RegisterListener("Debugger", HandleDebuggerMessages);

            // Centres the logo once now, because SizeChanged only recentres it after a later
            // resize.
            UpdateSplashScreenLogoPosition();

            // This event fires off the UI thread; NetworkAvailabilityChanged marshals only the
            // splash hide.
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => {
                NetworkAvailabilityChanged(e.IsAvailable);
            };

            Activated += MainFormActivated;
            Deactivate += MainFormDeactivate;
            SystemEvents.PowerModeChanged += OnPowerChange;
            // Wired once here: featuresJSBridgeManager outlives the views, so a handler added in
            // SetupBrowserView would open one more box after each reopening.
            featuresJSBridgeManager.OpenFeedbackBoxRequested += (sender, e) => this.SafeBeginInvoke(OpenFeedbackBox);
            featuresJSBridgeManager.AppUpdateForced += (sender, e) => this.SafeBeginInvoke(ForceAppUpdate);
            featuresJSBridgeManager.SwitchedToSandbox += (sender, e) => this.SafeBeginInvoke(() => SwitchToSandbox(e.Value));
            featuresJSBridgeManager.TierChanged += (sender, e) => this.SafeBeginInvoke(() => SwitchTier(e.Value));

            // Runs off the UI thread so that scanning download jobs and starting update polling
            // don't delay window creation.
            ThreadPool.QueueUserWorkItem(_ =>{ PostInit();});

            // Release builds with a visible launch bring the window forward and keep it topmost
            // for 500 ms.
            if (!EnvironmentHelper.IsDebug && allowShowDisplay)
                ForceShowApp(500);

            Controls.Add(tablePanel);

        }

        /// <summary>
        /// Sealed so the constructor's writes to Text cannot dispatch to an override in a derived
        /// class.
        /// </summary>
        public sealed override string Text
        {
            get { return base.Text; }
            set { base.Text = value; }
        }

        /// <summary>
        /// Sealed for the same reason: the constructor calls it directly on Windows-startup
        /// launches.
        /// </summary>
        protected override sealed void CreateHandle()
        {
            base.CreateHandle();
        }

        /// <summary>
        /// Runs on a thread-pool thread. It logs shortcut launches, optionally loads the promo
        /// modal on the UI thread, attaches progress handlers to jobs already running, wires and
        /// starts update polling, and registers the one-time cleanup of old versions.
        /// </summary>
        protected void PostInit()
        {
            LogIfShortcutUsedOnStartup();

            // Load promoModal if gameroom is launched from Edge Windows Startup
            if (ArgumentHelper.IsWindowsStartup() && SingletonBase<GKManager>.Instance.GetGK("gameroom_promo_modal_windows_startup"))
            {
                // The modal is built on the UI thread; if loading fails it is disposed and the
                // field cleared, so no half-loaded modal is kept.
                this.SafeBeginInvoke(async () =>
                {
                    promoModal = new PromoModal();
                    bool loadSuccessful = await promoModal.GenLoadModal();
                    if (!loadSuccessful)
                    {
                        promoModal.Dispose();
                        promoModal = null;
                    }
                    else
                    {
                        // A URL requested by the modal shows the app on that URL and keeps it
                        // topmost for 1000 ms.
                        promoModal.GameBasedRequestUrlHandling += (sender, e) =>
                        {
                            this.SafeBeginInvoke(() =>
                            {
                                ForceShowApp(e.Value, 1000);
                            });
                        };
                    }
                });
            }

            // handle any ongoing jobs immediately instead of polling
            try
            {
                SingletonBase<DownloadClient>.Instance.HandleOurJobsOnStartup();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e, true);
            }

            // Set even when job handling threw, so game store initialisation still goes ahead here
            // and in later SetupBrowserView calls.
            downloadClientInitialized = true;
            mainView?.InitializeGameStore(); // if downloadClient was null, JavascriptBridgeGameStore API trys will fail until we init the GameStore

            // Only jobs that are already downloading at this point get progress handlers here; a
            // null result means there are none.
            BitsJob[] bitsJobs = SingletonBase<DownloadClient>.Instance.GetDownloadingBitsJobs();

            if (bitsJobs != null)
            {
                AddProgressHandlers(bitsJobs);
            }

            // Both handlers are attached before StartPollingForUpdates, so the first poll result
            // cannot be missed.
            updateManager = new UpdateManager();

            updateManager.UpdateAvailable += HandleUpdateAvailable;
            updateManager.UpdateDownloaded += HandleUpdateDownloaded;

            updateManager.StartPollingForUpdates();

            // clean up previous versions of games
            // this should only happen one per app run
            SingletonBase<GKManager>.Instance.AddGKCallback("arcade_cleanup_old_native_game_versions", () =>
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    GameEngineManager.DeleteOldGameVersions();

                    if (FenixFinder.IsFenixPackaged)
                    {
                        foreach (string file in FenixFinder.GetFenixFilesInPluginsDirectory())
                        {
                            if (FenixFinder.GetVersionOfFile(file).CompareTo(FenixFinder.FenixVersion) < 0)
                            {
                                try
                                {
                                    DeleteFile(file);
                                }
                                catch (Exception e)
                                {
                                    SingletonBase<LoggingManager>.Instance.LogException(e, true);
                                }
                            }
                        }
                    }
                });
            });
        }

        /// <summary>
        /// Each iteration captures its own gameId and downloadType, both parsed from the job's
        /// DisplayName. A modification reports transferred and total bytes, and a finished transfer
        /// logs game downloads and refreshes the page's local library.
        /// </summary>
        private void AddProgressHandlers(BitsJob[] jobs)
        {
            foreach (BitsJob job in jobs)
            {
                // A closure is created for each job
                string gameId = BITSDownloadJob.GetDownloadName(job.DisplayName);
                DownloadClient.DownloadType downloadType = BITSDownloadJob.GetDownloadType(job.DisplayName);

                job.OnJobModified += (sender, e) =>
                {
                    try
                    {
                        // BITS progress counters are cast to long before being passed to the view.
                        HandleDownloadProgressChanged(gameId,
                            (long)job.Progress.BytesTransferred, (long)job.Progress.BytesTotal
                        );
                    } catch (Exception)
                    {
                        // Occasional exceptions thrown in this callback
                        HandleDownloadProgressChanged(gameId, 0, 0);
                    }
                };

                job.OnJobTransferred += (sender, e) =>
                {
                    try
                    {
                        if (downloadType == DownloadClient.DownloadType.GameDownload)
                        {
                            SingletonBase<LoggingManager>.Instance.LogNativeGameState("game_download_finished", gameId);
                        }

                        // Any exception here, including from the library callback, is logged so it
                        // doesn't escape into the job's event.
                        mainView.CallLocalLibraryChangeCallback();
                    }
                    catch (Exception err)
                    {
                        SingletonBase<LoggingManager>.Instance.LogException(err, true);
                    }
                };
            }
        }

        /// <summary>
        /// Called from BITS job events on other threads. The update is marshalled to the UI thread,
        /// and mainView is rechecked there because the view may have been torn down in the
        /// meantime.
        /// </summary>
        public void HandleDownloadProgressChanged(string gameId, long bytesDownloaded, long totalBytesToDownload)
        {
            this.SafeBeginInvoke(() =>
            {
                mainView?.UpdateDownloadProgress(gameId, bytesDownloaded, totalBytesToDownload);
            });
        }

        /// <summary>
        /// Every Show or Visible=true is swallowed until allowShowDisplay is set. For example, on a
        /// Windows-startup launch the first display of the form leaves it hidden.
        /// </summary>
        protected override void SetVisibleCore(bool value)
        {
            base.SetVisibleCore(allowShowDisplay && value);
        }

        private void MainFormDeactivate(object sender, EventArgs e)
        {
            CustomAppEvents.DeactivateApp();
        }

        private void MainFormActivated(object sender, EventArgs e)
        {
            // Activation also returns keyboard focus to the embedded browser when a view exists.
            CustomAppEvents.ActivateApp();
            mainView?.SetBrowserFocus();
        }

        public void LoadBrowserPage(string url)
        {
            mainView?.LoadBrowserPage(url);
        }

        /// <summary>
        /// After the machine resumes from sleep, the home page is reloaded unless a game is
        /// running.
        /// </summary>
        public void OnPowerChange(object sender, PowerModeChangedEventArgs e)
        {
            if (e.Mode == PowerModes.Resume && !GameEnvironment.InGame)
            {
                // This call MUST be on the main thread or we'll get a cross-thread operation not valid exception.
                LoadBrowserPage(RequestHelper.HomeUrl);
            }
        }

        /// <summary>
        /// The bar starts hidden with its marquee stopped; ShowProgressBar sizes it and starts the
        /// animation.
        /// </summary>
        private void SetupProgressBar()
        {
            progressBar = new ProgressBar();
            Controls.Add(progressBar);
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.MarqueeAnimationSpeed = 0;
            progressBar.Location = new Point(0, 0);
            progressBar.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            progressBar.Visible = false;
        }

        private void SetupViews(string startupUrl)
        {
            SetupBrowserView(startupUrl);
            InitializeFeaturePanel();
        }

        /// <summary>
        /// Composes the navigation, game management, shared features and system bridges into one
        /// JSBridgeManager before initialising the view. Browser events are marshalled with
        /// SafeBeginInvoke because they can arrive off the UI thread.
        /// </summary>
        private void SetupBrowserView(string startupUrl)
        {
            mainView = new MainView();
            var navigationBridge = new NavigationJSBridgeManager();
            var gameBridge = new GameManagementJSBridgeManager(mainView);
            var systemBridge = new SystemJSBridgeManager();

            var bridgeManager = new JSBridgeManager(
                    navigationBridge,
                    gameBridge,
                    featuresJSBridgeManager,
                    systemBridge
            );

            tablePanel.Controls.Add(mainView);
            mainView.Initialize(bridgeManager, startupUrl, this);
            mainView.Dock = DockStyle.Fill;
            mainView.BringToFront();
            mainView.SplashScreenHideRequested += (sender, e) => { this.SafeBeginInvoke(HideSplashScreen); };
            mainView.FrameLoadEnd += FrameLoadEnd;
            mainView.LoadingStateChanged += LoadingStateChanged;
            mainView.EnginePanelActivated += ActivateEnginePanel;
            mainView.HideProgressBarRequested += (sender, e) => { this.SafeBeginInvoke(HideProgressBar); };
            // This handler writes the static flag directly; no UI control is touched, so no
            // marshalling is needed.
            mainView.DisableHideOnCloseRequested += (sender, e) => { AllowHideOnClose = false; };
            mainView.GameEngine.Value.GameEnteringFullscreen += GameEnteringFullscreen;
            mainView.GameEngine.Value.GameExitingFullscreen += GameExitingFullscreen;

            // Covers views built after PostInit, such as one rebuilt from the tray; earlier views
            // are initialised by PostInit itself.
            if (downloadClientInitialized) mainView.InitializeGameStore();

            systemBridge.DownloadAndScheduleInstall += (sender, e) => this.SafeBeginInvoke(DownloadAndScheduleInstall);
        }

        private void InitializeNotifyIconContextMenu()
        {
            // The menu items start with English labels, and the FBT callbacks swap in the
            // translated text when it arrives.
            ContextMenu contextMenu = new ContextMenu();

            MenuItem openMenuItem = new MenuItem("Open", NotifyIcon_DoubleClick);
            SingletonBase<FBTManager>.Instance.FBT("Open", (string translated) => { openMenuItem.Text = translated; });
            // Exit disposes the tray icon so it doesn't stay in the tray, saves non-minimised
            // window bounds, and then ends the application.
            MenuItem exitMenuItem = new MenuItem("Exit", (sender, e) =>
            {
                notifyIcon.Dispose();
                SaveWindowState(false);
                AllowHideOnClose = false;
                Application.Exit();
            });
            SingletonBase<FBTManager>.Instance.FBT("Exit", (string translated) => { exitMenuItem.Text = translated; });

            contextMenu.MenuItems.Add(openMenuItem);
            contextMenu.MenuItems.Add("-");
            contextMenu.MenuItems.Add(exitMenuItem);

            notifyIcon.ContextMenu = contextMenu;
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ForceShowApp(1000);
        }

        private void LogIfShortcutUsedOnStartup()
        {
            var gameIdAndSource = RequestHelper.GetGameIdAndSourceFromLaunch();
            // Nothing is logged unless the launch carried both a game id and a source.
            if (gameIdAndSource == null) return;

            SingletonBase<LoggingManager>.Instance.LogGameShortcutUsed(gameIdAndSource.Item1, gameIdAndSource.Item2, false);
        }

        /// <summary>
        /// Acts only on transitions: the bar is shown when loading starts while it is hidden, and
        /// hidden when loading stops while it is shown.
        /// </summary>
        private void LoadingStateChanged(object sender, LoadingStateChangedEventArgs e)
        {
            if (e.IsLoading && !progressBar.Visible)
            {
                this.SafeBeginInvoke(ShowProgressBar);
            }
            else if (!e.IsLoading && progressBar.Visible)
            {
                this.SafeBeginInvoke(HideProgressBar);
            }
        }

        public void FrameLoadEnd(object sender, EventArgs e)
        {
            this.SafeBeginInvoke(HideControlsOnFrameLoadEnd);
        }

        /// <summary>
        /// Sets the flag as well as the control, so ShowProgressBar and HideSplashScreen see the
        /// splash as active again.
        /// </summary>
        private void ShowSplashScreen()
        {
            splashScreen.Visible = true;
            splashScreen.BringToFront();
            splashScreenVisible = true;
        }

        /// <summary>
        /// Only the first hide after a ShowSplashScreen logs LogCanInteract with ColdStart and then
        /// clears ColdStart; later calls do nothing.
        /// </summary>
        public void HideSplashScreen()
        {
            if (!Visible) return; // FIX to stop splash screen from blocking the display when we relaunch

            if (splashScreenVisible)
            {
                splashScreenVisible = false;
                splashScreen.Hide();
                SingletonBase<LoggingManager>.Instance.LogCanInteract(EventHistory.OpenedAppLog, ColdStart);
                ColdStart = false;
            }
        }

        [SuppressMessage("Globalization", "CA1303")]
        public void HideControlsOnFrameLoadEnd()
        {
            // Only acts while the splash still covers the page.
            if (splashScreen.Visible)
            {
                this.HackyMisalignedWebViewFix();
            }
        }

        public void HideProgressBar()
        {
            // The marquee is stopped before hiding, matching the hidden state set up by
            // SetupProgressBar.
            progressBar.MarqueeAnimationSpeed = 0;
            progressBar.Hide();
        }

        [SuppressMessage("Globalization", "CA1303")]
        public void ShowProgressBar()
        {
            // Returns while the splash is visible, so a loading page never shows a bar over it.
            if (splashScreenVisible) return;

            int actualWidth = mainView.IsNativeGameRunning() ? tablePanel.Width : tablePanel.Width - ScrollbarWidth;
            // The height is 5 divided by the DPI scale; at a scale of 1.5 that gives (int)3.33, so
            // 3 pixels. The width leaves room for the scrollbar unless a native game is running.
            progressBar.Size = new Size(actualWidth, (int)(MarqueeHeight / DPIHelper.GetDPIScale(this)));
            progressBar.MarqueeAnimationSpeed = MarqueeSpeed;
            progressBar.Show();
            progressBar.BringToFront();
        }

        public void LoadGame(string gameId)
        {
            LoadBrowserPage(RequestHelper.GetCanvasUrl(gameId, true));
        }

        /// <summary>
        /// Restores the saved bounds before the first display and registers hotkey id 1 on this
        /// handle, so WM_HOTKEY reaches WndProc.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            RestoreWindowState();

            NativeHelpers.RegisterHotKey(Handle, 1, FullscreenToggleHotKey.Modifier, FullscreenToggleHotKey.Key);
        }

        /// <summary>
        /// Falls back to a DPI-adjusted minimum when no size is saved, and keeps the saved position
        /// only if it lands on some screen; otherwise the window is centred.
        /// </summary>
        private void RestoreWindowState()
        {
            Size defaultSize = settings.GetValue<Size>("window_size", Size.Empty);
            Point defaultPosition = settings.GetValue<Point>("window_position", Point.Empty);
            FormWindowState defaultWindowState = settings.GetValue<FormWindowState>("window_state", FormWindowState.Normal);
            WindowState = defaultWindowState;

            if (defaultSize.IsEmpty)
            {
                // calculated minimum is smaller than this on 100% Dpi machines, so we just adjust for that by giving it a default width/height
                // 1.3 is multiplier for the calculated minimumsize to ensure a minimum window size that makes sense for Dpi
                var scale = DPIHelper.GetDPIScale(this);
                // At a scale of exactly 1 no multiplier is applied, so 1024x768 stays 1024x768. At
                // 1.5 the divisor becomes 1.95, so 1024x768 gives a requested size of 525x393.
                if (Math.Abs(scale - 1.0f) > 0.001f)
                    scale *= 1.3f;

                defaultSize = new Size((int)(MinimumSize.Width / scale), (int)(MinimumSize.Height / scale));
            }

            Size = defaultSize;

            var locationSet = false;
            if (!defaultPosition.IsEmpty)
            {
                var potentialBounds = new Rectangle(defaultPosition.X, defaultPosition.Y, defaultSize.Width, defaultSize.Height);
                // The saved rectangle only needs to intersect one screen's working area, so a
                // window partly off a disconnected monitor keeps its saved position.
                if (IsVisibleOnAnyScreen(potentialBounds))
                {
                    Location = defaultPosition;
                    locationSet = true;
                }
            }

            if (!locationSet)
            {
                // When no saved position was used, the window is centred on screen instead.
                StartPosition = FormStartPosition.CenterScreen;
            }
        }

        private void HandleUpdateAvailable(object sender, EventArgs e)
        {
            // The flag is set before the callback so the update panel sees the new state when it
            // is notified.
            featuresJSBridgeManager.UpdateAvailable = true;
            featuresJSBridgeManager.CallUpdatePanelCallback();
        }

        private void HandleUpdateDownloaded(object sender, EventArgs e)
        {
            // The toast appears only while the window is hidden and the gate is on; a visible
            // window relies on the update panel instead.
            if (!Visible && SingletonBase<GKManager>.Instance.GetGK("arcade_update_available_toast"))
            {
                SingletonBase<NotificationManager>.Instance.ArcadeUpdateAvailable();
            }
        }

        /// <summary>
        /// Handles the debug console commands "load" (open a URL), "bd" (print the address and
        /// loading state), "lg" (open a game's canvas) and "devtools".
        /// </summary>
        private void HandleDebuggerMessages(string command, object arg)
        {
            // Load url
            if (command == "load")
            {
                string url = arg as string;
                if (string.IsNullOrWhiteSpace(url))
                    return;

                LoadBrowserPage(url);
            }
            // Print url
            if (command == "bd")
            {
                Console.WriteLine("Url: {0}", mainView.Address);
                Console.WriteLine("Loading? {0}", mainView.IsLoading);
            }
            // Launch game locally
            else if (command == "lg")
            {
                string gameId = arg as string;
                if (string.IsNullOrWhiteSpace(gameId))
                    return;

                LoadBrowserPage(RequestHelper.GetCanvasUrl(gameId, true));
            }
            else if (command == "devtools")
            {
                this.mainView.ShowDevTools();
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            // Debug builds add a system menu item with id 1; WndProc starts the debug console when
            // that id arrives.
            if (EnvironmentHelper.IsDebug)
            {
                NativeHelpers.AppendSystemMenu(Handle, 1, "&Debug");
            }
            base.OnHandleCreated(e);
        }

        /// <summary>
        /// When hiding is allowed, the close is cancelled, the window is hidden behind a fresh
        /// splash, and both views are removed and disposed. The fields are cleared before Dispose
        /// runs, so code that checks mainView or featurePanel during teardown sees them as gone.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (!AllowHideOnClose)
                return;

            // The current game is cleared so a later link to that game is not mistaken for the
            // game already running.
            GameEnvironment.CurrentGameId = null;
            SaveWindowState(false);

            e.Cancel = true;
            Hide();
            ShowSplashScreen();

            // reset game store, etc. references to this
            IDisposable mView = null;
            IDisposable fPanel = null;
            if (mainView != null)
            {
                tablePanel.Controls.Remove(mainView);
                mView = mainView;
                mainView = null;
            }
            if (featurePanel != null)
            {
                Controls.Remove(featurePanel);
                fPanel = featurePanel;
                featurePanel = null;
            }
            if (mView != null) mView.Dispose();
            if (fPanel != null) fPanel.Dispose();
        }

        /// <summary>
        /// Nothing is saved while minimised, so minimised bounds never overwrite the stored ones.
        /// With willBeMaximized true (from SC_MAXIMIZE, before the state changes), the normal
        /// location and size are stored along with a Maximized state.
        /// </summary>
        private void SaveWindowState(bool willBeMaximized)
        {
            if (WindowState != FormWindowState.Minimized)
            {
                settings.SetValue("window_position", Location);
                settings.SetValue("window_size", Size);
                settings.SetValue("window_state", willBeMaximized ? FormWindowState.Maximized : WindowState);
            }
        }

        private bool IsVisibleOnAnyScreen(Rectangle clientRectangle)
        {
            return Screen.AllScreens.Any(screen => screen.WorkingArea.IntersectsWith(clientRectangle));
        }

        /// <summary>
        /// Strings that are empty or not an absolute URI are ignored. A game link for a game other
        /// than the current one loads its canvas with the source and extra parameters and shows
        /// that URL. Local launches generate the launch file, run it and then show the app. Every
        /// other case, including the current game or an empty id, just shows the app.
        /// </summary>
        private void HandleWndProcArcadeScheme(string scheme)
        {
            if (string.IsNullOrEmpty(scheme)) return;

            Uri schemeUri;
            if (!Uri.TryCreate(scheme, UriKind.Absolute, out schemeUri)) return;

            var schemeType = SchemeHelper.GetSchemeType(schemeUri);
            switch (schemeType)
            {
                case SchemeHelper.SchemeType.Game:
                    var gameId = SchemeHelper.GetGameSchemeId(schemeUri);
                    if (!string.IsNullOrEmpty(gameId))
                    {
                        var fbSource = SchemeHelper.GetFBSource(schemeUri);
                        var canvasParams = SchemeHelper.GetCanvasParamsFromQuery(schemeUri);
                        SingletonBase<LoggingManager>.Instance.LogGameShortcutUsed(gameId, fbSource, true);

                        if (!GameEnvironment.GameIsCurrentGame(gameId))
                        {
                            UriBuilder uriBuilder = new UriBuilder(RequestHelper.GetCanvasUrl(gameId, true))
                                .SetQueryParameter("fbsource", fbSource)
                                .SetQueryParameters(canvasParams);
                            LoadBrowserPage(uriBuilder.ToString());
                            ForceShowApp(uriBuilder.ToString(), 1000);
                            return;
                        }
                    }
                    break;
                case SchemeHelper.SchemeType.LaunchLocal:
                    // WndProc runs on the UI thread, so this async lambda runs inline until its
                    // first await.
                    SafeBeginInvokeAction(async () =>
                    {
                        var localLaunchPath = await SchemeHelper.GenLocalLaunchFile(schemeUri);
                        ForceShowApp(1000);
                        mainView.LaunchLocalGame(localLaunchPath, GameEngineManager.CreateGameLauncher(true));
                    });
                    return;
            }

            ForceShowApp(1000);
        }


        /* Static handling for instant callback from LGSProcHelper */
        public static void NativeNotifClick(string gameId, string appRequestIds)
        {
            uiThread.SafeBeginInvoke(() =>
            {
                uiThread.NativeNotifClickImpl(gameId, appRequestIds);
            });
        }

        /* This needs to be run on the MainThread to modify MainForm and run WebView */
        private void NativeNotifClickImpl(string gameId, string appRequestIds)
        {
            // A click without a game id opens the notification tray on the page instead of a game.
            if (string.IsNullOrEmpty(gameId))
            {
                featuresJSBridgeManager.CallOpenNotifTrayCallback();
                ForceShowApp(1000);
                return;
            }


            // 2006 - native notification
            SingletonBase<LoggingManager>.Instance.LogGameShortcutUsed(gameId, "2006", true);
            // The request ids are added to the canvas URL so the game page receives them.
            var uriBuilder = new UriBuilder(RequestHelper.GetCanvasUrl(gameId, true))
                .SetQueryParameter("request_ids", appRequestIds);
            LoadBrowserPage(uriBuilder.ToString());
            ForceShowApp(uriBuilder.ToString(), 1000);
        }

        [SuppressMessage("Style", "IDE0051")]
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == NativeHelpers.WM_SYSCOMMAND)
            {
                // Handle right-click events on app
                if ((int)m.WParam == 1)
                {
                    DebugConsole.Start();
                }
                else if (((int)m.WParam & 0xfff0) == NativeHelpers.SC_MAXIMIZE)
                {
                    SaveWindowState(true);
                }
                else if (((int)m.WParam & 0xfff0) == NativeHelpers.SC_MINIMIZE)
                {
                    SaveWindowState(false);
                }
            }
            else if (m.Msg == NativeHelpers.WM_ARCADESCHEME)
            {
                // Each message carries one character. A value of 94 arriving while something is
                // buffered ends the sequence and dispatches the buffer; 94 arriving with an empty
                // buffer is appended like any other character.
                if (wndProcArcadeScheme.Length > 0 && m.WParam.ToInt32() == NativeHelpers.EndOfSequence)
                {
                    // we have recvd our last message
                    HandleWndProcArcadeScheme(wndProcArcadeScheme);
                    wndProcArcadeScheme = string.Empty;
                }
                else
                {
                    // append the current message value to our game id string
                    wndProcArcadeScheme += ((char)m.WParam.ToInt32()).ToString();
                }
            }
            else if (m.Msg == NativeHelpers.WM_LOADGAME)
            {
                // The same scheme is used here. The finished buffer is split on '%' into game id
                // and source, so "123%abc" gives ("123", "abc"). Any other shape gives null, and
                // nulls are then passed on for logging and the current-game check.
                if (wndProcGameId.Length > 0 && m.WParam.ToInt32() == NativeHelpers.EndOfSequence)
                {
                    // we have recvd our last message
                    var gameIdAndSource = GetGameIdAndSourceFromWndProcMessage(wndProcGameId);
                    SingletonBase<LoggingManager>.Instance.LogGameShortcutUsed(gameIdAndSource?.Item1, gameIdAndSource?.Item2, true);
                    if (!GameEnvironment.GameIsCurrentGame(gameIdAndSource?.Item1))
                    {
                        // load game canvas
                        LoadBrowserPage(RequestHelper.GetCanvasUrl(gameIdAndSource?.Item1, true));
                    }
                    wndProcGameId = string.Empty;
                }
                else
                {
                    // append the current message value to our game id string
                    wndProcGameId += ((char)m.WParam.ToInt32()).ToString();
                }
            }
            else if (m.Msg == NativeHelpers.WM_NOTIFTRAY)
            {
                featuresJSBridgeManager?.CallOpenNotifTrayCallback();
            }
            else if (m.Msg == NativeHelpers.WM_HOTKEY)
            {
                // For WM_HOTKEY, the high word of lParam holds the virtual key and the low word
                // holds the modifiers.
                uint key = (uint)(((int)m.LParam >> 16) & 0xFFFF);
                uint modifier = (uint)((int)m.LParam & 0xFFFF);

                if (FullscreenToggleHotKey.IsHotKey(modifier, key))
                {
                    // Passing whether this form is the active one lets the view ignore presses
                    // made while another window has focus.
                    mainView?.ToggleGameFullscreenHotKeyPressed(IsActiveForm);
                }
            }

            // SC_KEYMENU returns before reaching the base handler, so pressing Alt never opens the
            // window menu.
            if (m.Msg == NativeHelpers.WM_SYSCOMMAND && (int)m.WParam == NativeHelpers.SC_KEYMENU)
            {
                // this fixes a bug where if alt was pressed, the menu would hide/collapse so that this would be true
                return;
            }
            base.WndProc(ref m);
        }

        // Used so that hot key presses from outside the app don't change fullscreen
        private bool IsActiveForm
        {
            get
            {
                return ActiveForm == this;
            }
        }

        /// <summary>
        /// Returns while a game holds fullscreen. Otherwise it logs an app open if the window was
        /// hidden, rebuilds missing views (first exiting if a newer downloaded update can be
        /// installed), shows the window, and restores its saved bounds if it was hidden or
        /// minimised. It then keeps the window topmost for forceTime milliseconds.
        /// </summary>
        public void ForceShowApp(string url, int forceTime = 1000)
        {
            if (HiddenForFullscreen) return;

            // don't recordt the launch source type here because there are multiple ways to shortcut and could be invoked by http as well
            if (Visible == false)
            {
                EventHistory.OpenedAppLog = SingletonBase<LoggingManager>.Instance.LogAppOpened(ColdStart);
            }

            // we should only be called on the UI thread, but to be safe just check
            this.SafeBeginInvoke(() =>
            {
                if (mainView == null)
                {
                    // test if we have an update waiting
                    if (UpdateManager.InstallLatestUpdateDownloadedIfNewer())
                    {
                        // clean up so that we can restart
                        AllowHideOnClose = false;
                        Application.Exit();
                        return;
                    }

                    SetupViews(url ?? RequestHelper.HomeUrl);
                }
            });
            if (IsDisposed) return;

            // Captured before Show, which changes Visible: true when the window was hidden or
            // minimised.
            bool hiddenOrMinimized = (!Visible || WindowState == FormWindowState.Minimized);

            // Must be set before Show, because SetVisibleCore drops the request while this is
            // false.
            allowShowDisplay = true;
            Show();

            if (hiddenOrMinimized)
            {
                RestoreWindowState();
            }

            // bring app to Top of window order so that it is visible
            TopMost = true;

            // The topmost flag is cleared on the UI thread after the delay, so the window comes
            // forward without staying above other apps.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(forceTime);

                this.SafeBeginInvoke(() =>
                {
                    TopMost = false;
                });
            });
        }

        public void ForceShowApp(int forceTime = 1000)
        {
            ForceShowApp(RequestHelper.HomeUrl, forceTime);
        }

        private Tuple<string, string> GetGameIdAndSourceFromWndProcMessage(string message)
        {
            // Exactly two parts are required: "a%b%c" or a string without '%' gives null.
            string[] parts = message?.Split('%');
            if (parts?.Length != 2) return null;
            return new Tuple<string, string>(parts[0], parts[1]);
        }

        public void ActivateEnginePanel(object sender, EventArgs e)
        {
            ResizeGamePanels();
        }

        public void NetworkAvailabilityChanged(bool available)
        {
            // The flag is always recorded. Only when the network is lost and the page has no
            // connection error callback does the native error page load, with the splash hidden so
            // it doesn't cover that page.
            RequestHelper.NetworkAvailable = available;
            if (mainView != null && !mainView.CallConnectionErrorCallback(!available) && !available)
            {
                /* If there is no connection error callback and we lost network,
                   load the native error page and hide splash screen */
                mainView.LoadErrorPage();
                // The splashscreen may be covering the error page, show the error page
                this.SafeBeginInvoke(HideSplashScreen);
            }
        }

        public void LoadHomePage()
        {
            mainView?.LoadHomePage();
        }

        private void MainForm_SizeChanged(object sender, EventArgs e)
        {
            UpdateSplashScreenLogoPosition();
            ResizeGamePanels();
        }

        private void UpdateSplashScreenLogoPosition()
        {
            // Centres the logo; for example, a 1264-pixel-wide client and a 423-pixel logo give
            // Left = 420.
            splashScreenLogo.Left = (ClientSize.Width - splashScreenLogo.Width) / 2;
            splashScreenLogo.Top = (ClientSize.Height - splashScreenLogo.Height) / 2;
        }

        public void OpenFeedbackBox()
        {
            FeedbackBox feedbackBox = new FeedbackBox();
            feedbackBox.ShowDialog(this);
        }

        public void SwitchTier(string tier)
        {
            // Choosing a tier clears the sandbox, and SwitchToSandbox does the reverse, so only
            // one of the two is active at a time.
            RequestHelper.Tier = tier;
            RequestHelper.Sandbox = string.Empty;
            SingletonBase<WhitelistedUrls>.Instance.ProcessUrlsForSite();
            LoadBrowserPage(RequestHelper.HomeUrl);
            Text = GetTitleBarText(", Tier: ", tier);
        }

        public void SwitchToSandbox(string unixName)
        {
            RequestHelper.Tier = string.Empty;
            RequestHelper.Sandbox = unixName;
            SingletonBase<WhitelistedUrls>.Instance.ProcessUrlsForSandbox();
            LoadBrowserPage(RequestHelper.HomeUrl);
            Text = GetTitleBarText(", Sandbox: ", unixName);
        }

        private string GetTitleBarText(string needle, string additional)
        {
            // Replaces everything from the needle onwards, or appends when the needle is absent.
            // "X, Tier: A" with ", Tier: " and "B" becomes "X, Tier: B", and plain "X" becomes "X,
            // Tier: B".
            int tierIndex = Text.IndexOf(needle, System.StringComparison.Ordinal);
            if (tierIndex == -1)
            {
                tierIndex = Text.Length;
            }

            return Text.Substring(0, tierIndex) + needle + additional;
        }

        private void InitializeFeaturePanel()
        {
            // Built only once per view lifetime; OnClosing clears the field so the next SetupViews
            // builds a new panel.
            if (featurePanel == null)
            {
                featurePanel = new FeaturePanel
                {
                    Visible = true,
                    Height = tablePanel.Height,
                    Dock = DockStyle.Fill,
                    Location = new Point(0, 0)
                };
                featurePanel.Initialize(featuresJSBridgeManager);
                featurePanel.GameBasedRequestUrlHandling += (sender, e) => { LoadBrowserPage(e.Value); };
                // After the panel resizes, the browser and panel sizes are recomputed and the
                // progress bar is kept above the panel.
                featurePanel.ResizeTriggered += (sender, e) =>
                {
                    this.SafeBeginInvoke(() =>
                    {
                        ResizeGamePanels();
                        SetFeaturePanelSize();
                        progressBar.BringToFront();
                    });
                };

                // Every browser navigation closes the feature panel, and an open chat panel first
                // triggers a relayout so the browser reclaims its width.
                EventHandler<AddressChangedEventArgs> featurePanelNavigationHandler = (sender, e) =>
                {
                    if (featurePanel?.CurrentOpenPanel == FeaturePanels.Chat)
                    {
                        this.SafeBeginInvoke(ResizeGamePanels);
                    }

                    featurePanel?.HideFeaturePanel();
                };
                mainView.AddBrowserNavigationHandler(featurePanelNavigationHandler, false);

                Controls.Add(featurePanel);
            }
        }

        private void GameEnteringFullscreen(object sender, EventArgs e)
        {
            // The window is hidden and marked as held by fullscreen; ForceShowApp checks this mark
            // and will not reopen it.
            SafeBeginInvokeAction(() =>
            {
                HiddenForFullscreen = true;
                TopMost = true;
                Hide();
            });
        }

        private void GameExitingFullscreen(object sender, EventArgs e)
        {
            SafeBeginInvokeAction(() =>
            {
                // The mark is cleared before Show so the window can be displayed again, and
                // TopMost is dropped once it is back.
                HiddenForFullscreen = false;
                Show();
                TopMost = false;
            });
        }

        public void SetFeaturePanelSize()
        {
            // A running native game uses the 48-pixel bar and the full width; otherwise the panel
            // uses 50 pixels and leaves room for the scrollbar.
            featurePanel?.SetParentSize(
                mainView.IsNativeGameRunning() ? NewUiBluebarHeight : BluebarHeight,
                mainView.IsNativeGameRunning() ? tablePanel.Width : tablePanel.Width - ScrollbarWidth,
                tablePanel.Height
            );
        }

        private void ResizeGamePanels()
        {
            // While a native game runs, the browser is docked right and narrowed by the chat panel
            // width to make room for the game chrome. Otherwise the normal layout in
            // ResizeMainForm applies.
            if (mainView == null) return;

            if (mainView.IsNativeGameRunning())
            {
                // make the browser panel smaller to allow for new native game chrome
                mainView.Dock = DockStyle.Right;
                mainView.Width = tablePanel.Width - featurePanel.CurrentChatPanelWidth;
                mainView.ResizeCampfirePanel();
                return;
            }

            ResizeMainForm();
        }

        public void ResizeMainForm()
        {
            if (mainView == null) return;

            // An open chat panel docks the browser right, beside the chat; otherwise the browser
            // fills the table and is returned to its normal transform.
            if (featurePanel != null && featurePanel.CurrentOpenPanel == FeaturePanels.Chat && mainView != null)
            {
                mainView.Dock = DockStyle.Right;
                mainView.Width = tablePanel.Width - featurePanel.CurrentChatPanelWidth;
                return;
            }

            mainView.Dock = DockStyle.Fill;
            mainView.TransformBrowserToNormal();
        }

        public void ForceAppUpdate()
        {
            // Both update actions rely on updateManager, which PostInit creates.
            updateManager.ForceUpdate();
        }

        public void DownloadAndScheduleInstall()
        {
            updateManager.DownloadAndScheduleInstall();
        }

        /// <summary>
        /// Returns silently when the form is disposed or has no handle, so callbacks that arrive
        /// during or after teardown are dropped. On the UI thread the callback runs immediately;
        /// only exceptions raised while posting or while running inline are caught and logged here.
        /// </summary>
        public static void SafeBeginInvokeAction(Action callback)
        {
            if (uiThread.IsDisposed || !uiThread.IsHandleCreated)
                return;

            try
            {
                if (uiThread.InvokeRequired)
                {
                    uiThread.BeginInvoke(callback);
                }
                else
                {
                    callback();
                }
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e, true);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes the tray icon, which InitializeComponent created
            // inside that container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the splash, logo, table and tray icon. The splash is added before the table, so
        /// it sits at the front of the z-order and covers the table until it is hidden.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.tablePanel = new System.Windows.Forms.TableLayoutPanel();
            this.splashScreenLogo = new System.Windows.Forms.PictureBox();
            this.splashScreen = new System.Windows.Forms.Panel();
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            ((System.ComponentModel.ISupportInitialize)(this.splashScreenLogo)).BeginInit();
            this.splashScreen.SuspendLayout();
            this.SuspendLayout();
            // 
            // tablePanel
            // 
            this.tablePanel.BackColor = Color.FromArgb(20, 24, 35);
            this.tablePanel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 20F));
            this.tablePanel.Cursor = System.Windows.Forms.Cursors.Default;
            this.tablePanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tablePanel.Location = new System.Drawing.Point(0, 0);
            this.tablePanel.Margin = new System.Windows.Forms.Padding(0);
            this.tablePanel.Name = "tablePanel";
            this.tablePanel.TabIndex = 2;
            // 
            // splashScreenLogo
            // 
            this.splashScreenLogo.Image = Resources.gameroom_brand;
            this.splashScreenLogo.Location = new System.Drawing.Point(980, 631);
            this.splashScreenLogo.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.splashScreenLogo.Name = "splashScreenLogo";
            this.splashScreenLogo.Size = new System.Drawing.Size(423, 67);
            this.splashScreenLogo.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.splashScreenLogo.TabIndex = 1;
            this.splashScreenLogo.TabStop = false;
            // 
            // splashScreen
            // 
            this.splashScreen.BackColor = Color.FromArgb(20, 24, 35);
            this.splashScreen.Controls.Add(this.splashScreenLogo);
            this.splashScreen.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splashScreen.Location = new System.Drawing.Point(0, 0);
            this.splashScreen.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.splashScreen.Name = "splashScreen";
            this.splashScreen.Size = new System.Drawing.Size(1896, 1171);
            this.splashScreen.TabIndex = 3;
            // 
            // notifyIcon
            // 
            this.notifyIcon.Icon = Resources.fb_games;
            this.notifyIcon.Text = "ValraRo";
            this.notifyIcon.DoubleClick += new System.EventHandler(this.NotifyIcon_DoubleClick);
            this.notifyIcon.Visible = true;
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 20F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Margin = new System.Windows.Forms.Padding(4, 5, 4, 5);
            this.ClientSize = new System.Drawing.Size(1264, 761);
            this.Controls.Add(this.splashScreen);
            this.Controls.Add(this.tablePanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(1024, 768);
            this.Name = "MainForm";
            this.Text = "ValraRo";
            this.SizeChanged += new System.EventHandler(this.MainForm_SizeChanged);
            ((System.ComponentModel.ISupportInitialize)(this.splashScreenLogo)).EndInit();
            this.splashScreen.ResumeLayout(false);
            this.splashScreen.PerformLayout();
            this.ResumeLayout(false);

        }

        private System.ComponentModel.IContainer components;
        private PictureBox splashScreenLogo;
        private Panel splashScreen;
        private NotifyIcon notifyIcon;
        private TableLayoutPanel tablePanel;
    }
}
