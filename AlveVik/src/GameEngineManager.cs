/*
 * Hosts a native game process inside a panel of the main window and manages it from dependency
 * install to exit. RunGame installs the game's dependencies and then calls HostGame on a
 * thread-pool thread. HostGame starts a named pipe server, builds the launch arguments and hands
 * the panel handle to an IGameLauncher, whose events report the created process, a new window
 * handle, resize requests and exit. RunningProcess, HostPanelHandle and the running game id are
 * shared by UI, pool, pipe and heartbeat threads, and ProcessLock guards the process steps.
 * Cleanup undoes a launch and runs before any new one. Static and path helpers lay out version
 * folders, decide redownloads, extract archives and prune old versions.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Drawing;

using CefSharp;

using AlveVik.SegmentedDownload;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Diagnostics;
using System.Management;

namespace AlveVik
{
  public class GameEngineManager
  {
    /// <summary>
    /// Set by HostGame and cleared by Cleanup; the heartbeat thread stops once this no longer
    /// equals the id it was started for.
    /// </summary>
    public string RunningGameId;
    public string RunningGameVersion;
    /// <summary>
    /// True between a game time start request and its end request. HostGame, ActivateWindow,
    /// DeactivateWindow and Cleanup flip it, so each start is followed by at most one end.
    /// </summary>
    private bool isGameTimeRunning = false;
    /// <summary>
    /// Held by Cleanup, IsGameRunning, InitializeGame and the launcher's process and window-handle
    /// events while they read or replace RunningProcess and HostPanelHandle.
    /// </summary>
    protected object ProcessLock = new object();
    protected MainForm MainForm;
    protected MainView MainView;
    /// <summary>
    /// Native id of the thread running the pipe server, which CancelNamedPipeThread needs to cancel
    /// its blocking IO; 0 means none is recorded.
    /// </summary>
    protected uint NamedPipeThreadId = 0;
    protected NamedPipeServer NamedPipeServer;
    /// <summary>
    /// Set on minimize so that the next switch back to Normal reactivates the game window once.
    /// </summary>
    protected bool WasMinimized = false;
    /// <summary>
    /// Cached license answer: null means not asked yet. Cleanup resets it, so each launch queries
    /// at most once after a definite answer.
    /// </summary>
    protected bool? HasLicense = null;
    protected Panel _hostPanel;
    protected EventHandler<AddressChangedEventArgs> NavigationEventHandler;
    /// <summary>
    /// The panel's own native handle, used to re-parent the game window when fullscreen ends and to
    /// restore HostPanelHandle in Cleanup.
    /// </summary>
    protected IntPtr OriginalPanelHandle;
    /// <summary>
    /// Starts equal to OriginalPanelHandle and is replaced with the game's window handle by
    /// GameHwndChanged; while both are equal, no game window has been reported.
    /// </summary>
    protected IntPtr HostPanelHandle;
    /// <summary>
    /// Size last applied by ResizeGameToContainer. OnWindowShapeChanged recenters the window when
    /// its real size differs; a zero size means nothing has been applied yet.
    /// </summary>
    protected Size DesiredGameSize;
    /// <summary>
    /// True between ResizeBegin and ResizeEnd, so panel resize events are ignored during a drag and
    /// the game is resized once when the drag ends.
    /// </summary>
    protected bool MainFormIsResizing = false;
    protected Process RunningProcess;
    protected IGameLauncher GameLauncher;
    protected EventHandler GameExitedEventHandler;
    protected WindowFullscreenHandler FullscreenHandler;
    const string DontShowFullscreenTipSetting = "DontShowFullscreenTipSetting";
    protected DismissableTooltipWindow FullScreenTooltipWindow;
    protected InstallingDependenciesDialog InstallingDependenciesDialog;
    protected InstallDependenciesFailedDialog InstallDependenciesFailedDialog;

    public event EventHandler<GameDownloadCompleteEventArgs> GameDownloadCompleted;
    public event EventHandler GameDownloadFailed;
    public event EventHandler GameInitializing;
    public event EventHandler<StringEventArgs> GameCrashed;
    public event EventHandler GameEnteringFullscreen;
    public event EventHandler GameExitingFullscreen;

    /// <summary>
    /// Orders version folder names: numeric names ascend by value, while non-numeric names are
    /// equal to each other and sort before every number. Example: "10", "beta", "3" sorts to
    /// "beta", "3", "10".
    /// </summary>
    private static readonly Comparison<string> gameVersionComparison = (string a, string b) =>
        {
            int aInt;
            int bInt;
            bool aIsNumber = int.TryParse(a, out aInt);
            bool bIsNumber = int.TryParse(b, out bInt);
            if (!aIsNumber && !bIsNumber) return 0;
            if (!aIsNumber) return -1;
            if (!bIsNumber) return 1;
            return aInt - bInt;
        };

    /// <summary>
    /// Null until the pipe thread has assigned NamedPipeServer; InitializeGame polls this to know
    /// when the pipe exists.
    /// </summary>
    protected string NamedPipeServerName => NamedPipeServer?.PipeName;

    /// <summary>
    /// Marker in a launch file's argument list that InitializeGame replaces with the generated
    /// pipe, token and request-id arguments.
    /// </summary>
    const string GameroomArgumentLaunchFile = "$gameroom_args";
    const string GametimeStart = "start";
    const string GametimeHeartbeat = "heartbeat";
    const string GametimeEnd = "end";

    public bool Initialized { get; protected set; }
    public string PremiumProductId { get; set; }
    public bool IsPremiumGame => PremiumProductId != null;
    public GameSession Session { get; protected set; }

    /// <summary>
    /// Must run before RunGame, because the launch and cleanup paths use MainView and MainForm.
    /// Reading HostPanel here creates the hidden panel and adds it to the view before any handle is
    /// taken.
    /// </summary>
    public void Initialize(MainView mainView)
    {
      this.MainView = mainView;
      MainForm = MainView.MainForm;

      MainView.AddEnginePanel(HostPanel);

      MainForm.FormClosing += MainFormClosing;
      MainForm.Activated += MainFormActivated;
      MainForm.ResizeBegin += (object sender, EventArgs args) => { MainFormIsResizing = true; };
      MainForm.ResizeEnd += (object sender, EventArgs args) =>
        { 
          MainFormIsResizing = false;
          ResizeGameToContainer();
        };

      // The browser focus event may arrive off the UI thread, so focusing the panel and
      // reactivating the game window are marshalled onto the form's thread.
      MainView.SubscribeToMainBrowserGotFocus((object sender, EventArgs e) =>
      {
        MainForm.SafeBeginInvoke(() => { 
          _hostPanel.Focus();
          MainFormActivated(sender, e);
        });
      });

      MainForm.Deactivate += MainFormDeactivate;

      MainForm.Resize += (object sender, EventArgs e) =>
      {
        // minimized?  Record condition and wait for restoration
        if(MainForm.WindowState == FormWindowState.Minimized)
        {
          WasMinimized = true;
        }

        // just finished restoring, now activate
        if(MainForm.WindowState == FormWindowState.Normal && WasMinimized)
        {
          // Reactivation is delayed by 100 ms on a pool thread after the restore rather than run
          // inside the Resize handler.
          ThreadPool.QueueUserWorkItem(a =>
          {
            Thread.Sleep(100);
            MainFormActivated(sender, e);
          });
          WasMinimized = false;
        }
      };

      // Reading Handle creates the panel's native window if needed; both fields start as that same
      // handle.
      HostPanelHandle = HostPanel.Handle;
      OriginalPanelHandle = HostPanel.Handle;

      HostPanel.Resize += HandlePanelResize;

      FullScreenTooltipWindow = new DismissableTooltipWindow(DontShowFullscreenTipSetting);

      Initialized = true;
    }

    /// <summary>
    /// Created on first access as a hidden panel that fills its parent with no margin; later reads
    /// return the same instance.
    /// </summary>
    public Panel HostPanel => _hostPanel ?? (_hostPanel = new Panel
    {
      Dock = DockStyle.Fill,
      Margin = new Padding(0),
      Visible = false
    });

    /// <summary>
    /// Reads the game configuration from the version folder and installs its dependencies. HostGame
    /// runs only after the installed event, on a pool thread so the UI thread is not blocked by the
    /// launch. A failure hides the progress dialog and shows one whose dismissal cleans up and
    /// returns home. The failed and installed handlers marshal onto the UI thread with Invoke.
    /// </summary>
    public void RunGame(string gameId, string version, IGameLauncher gameLauncher)
    {
      string gamePath = GetGameDirectoryVersionPath(gameId, version);
      GameConfiguration gameConfiguration = GameConfiguration.CreateFromJson(gamePath);
      DependencyInstaller dependencyInstaller = new DependencyInstaller(gameConfiguration, gamePath);
      dependencyInstaller.OnDependenciesInstalling += (sender, args) =>
      {
        InstallingDependenciesDialog = new InstallingDependenciesDialog();
        InstallingDependenciesDialog.ShowAndCenter(MainForm);
      };
      dependencyInstaller.OnDependenciesFailed += (sender, args) =>
      {
        MainForm.Invoke(new Action(() =>
      {
        if (InstallingDependenciesDialog != null)
        {
          InstallingDependenciesDialog.Hide();
          InstallingDependenciesDialog = null;
        }
        ShowDependenciesFailedDialog();
      }));
      };
      dependencyInstaller.OnDependenciesInstalled += (sender, args) =>
      {
        MainForm.Invoke(new Action(() =>
      {
        if (InstallingDependenciesDialog != null)
        {
          InstallingDependenciesDialog.Hide();
          InstallingDependenciesDialog = null;
        }
        ThreadPool.QueueUserWorkItem(context =>
        {
          HostGame(gameId, version, gameLauncher);
        });
      }));
      };
      dependencyInstaller.Start();
      // Subscribed on every RunGame call; Cleanup removes one subscription each time it runs.
      SingletonBase<WindowFocusObserver>.Instance.WindowShapeChanged += OnWindowShapeChanged;
    }

    /// <summary>
    /// Dismissing the dialog clears the field, tears down any partial launch and navigates the main
    /// form home.
    /// </summary>
    protected void ShowDependenciesFailedDialog()
    {
      InstallDependenciesFailedDialog = new InstallDependenciesFailedDialog();
      InstallDependenciesFailedDialog.OnDismissed += (object sender, EventArgs args) =>
      {
        InstallDependenciesFailedDialog = null;
        Cleanup();
        MainForm.LoadHomePage();
      };
      InstallDependenciesFailedDialog.Show(MainForm);
    }

    /// <summary>
    /// Stops any running game first, then records the new id and version. A navigation handler is
    /// installed so that leaving the page ends the game. The launch gets the stored token and the
    /// launch-file arguments; if it fails, Cleanup undoes the partial state.
    /// </summary>
    protected void HostGame(string gameId, string version, IGameLauncher gameLauncher)
    {
      if(IsGameRunning())
      {
        Cleanup();
      }

      RunningGameId = gameId;
      RunningGameVersion = version;

      NavigationEventHandler = MainView.AddBrowserNavigationHandler(MainFormBrowserNavigation);
      string executablePath = GetFileExecutablePath(gameId, version);
      string accessToken = SingletonBase<AccessTokenManager>.Instance.GetGameAccessTokenWithMetaData(gameId);
      // A launch file reads "file arg1 arg2"; only the words after the first are passed as
      // arguments here.
      List<string> launchFileArguments = GetArgumentsFromLaunchFileContents(GetLaunchFileContents(GetGameDirectoryVersionPath(gameId, version)));
      if (!InitializeGame(executablePath, gameLauncher, accessToken, launchFileArguments))
      {
        Cleanup();
        return;
      }

      SingletonBase<LoggingManager>.Instance.LogNativeGameState("unity_game_launched", gameId);

      // Checked again because Cleanup, triggered by an exit or navigation during the launch,
      // clears RunningGameId.
      if (RunningGameId != null)
      {
        if (SingletonBase<GKManager>.Instance.GetGK("gameroom_send_heartbeat"))
        {
          isGameTimeRunning = true;
          SendGameTimeAsyncRequest(GametimeStart, gameId);
          // The launch's own process, so a relaunch of the same game ends this thread.
          var gameProcess = RunningProcess;
          // Sends the first heartbeat after one minute and then one per minute while the same game
          // and process are current. A heartbeat is skipped while isGameTimeRunning is false, i.e.
          // while the window is deactivated.
          var gameTimeStartThread = new Thread(() =>
          {
            //wait for one minute for sending first heartbeat
            Thread.Sleep(1000 * 60);
            while (gameId == RunningGameId && gameProcess == RunningProcess)
            {
              if(isGameTimeRunning){
                SendGameTimeAsyncRequest(GametimeHeartbeat, gameId);
              }
              Thread.Sleep(1000 * 60);
            }
          });
          gameTimeStartThread.Start();
        }
        MainView.CallGameIsRunningCallback();

        MainForm.SafeBeginInvoke(() => MainView.ActivateEnginePanel(this));
      }
    }

    /// <summary>
    /// Posts a form-encoded type and app_id pair to the game time URL without waiting for a reply.
    /// It returns early when the GetGK check for "gameroom_send_heartbeat" is false or gameId is
    /// null, and logs send exceptions instead of rethrowing.
    /// </summary>
    private void SendGameTimeAsyncRequest(string action, string gameId){
      if(!SingletonBase<GKManager>.Instance.GetGK("gameroom_send_heartbeat")){
        return;
      }

      if(gameId == null) { return; }

      string requestBody = RequestHelper.SerializeParameters(new Dictionary<string, string>
      {
        {"type", action},
        {"app_id", gameId}
      });

      string gameTimeUrl = new UriBuilder(RequestHelper.GamesGameTimeInfoUrl).ToString();

      using (WebRequest request = new CefWebRequest(RequestBuilder.UserAgent, gameTimeUrl).WithDTSGToken(RequestBuilder.CSRFToken))
      {
        try
        {
          request.AsyncUploadString(gameTimeUrl, requestBody);
        }
        catch (Exception e)
        {
          SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
        }
      }
    }

    /// <summary>
    /// Returns the manager to its idle state and can run when nothing is running, since each step
    /// checks for null. The exit handler and launcher events are detached before the process is
    /// killed, so the kill does not re-enter Cleanup through GameExited. The end request goes out
    /// last, after the process has been closed.
    /// </summary>
    public void Cleanup()
    {
      // Captured before RunningGameId is cleared so the end request below can still name the game.
      string gameId = RunningGameId;
      lock (ProcessLock)
      {
        // Later native calls then target the panel instead of the departed game window.
        HostPanelHandle = OriginalPanelHandle;

        if (RunningProcess != null)
        {
          RunningProcess.Exited -= GameExitedEventHandler;
          GameExitedEventHandler = null;
        }

        CancelNamedPipeThread();

        RunningGameId = null;
        RunningGameVersion = null;

        HasLicense = null;

        UnsubscribeFromGameLauncher(GameLauncher);
        GameLauncher = null;

        MainView.CallGameIsRunningCallback();
        MainForm.SafeBeginInvoke(() => MainView.DeactivateEnginePanel(this));

        // In fullscreen the game window is detached from the panel; ExitFullscreen re-parents it
        // and clears FullscreenHandler, which the else branch clears directly.
        if (FullscreenHandler != null && FullscreenHandler.Fullscreen)
        {
          FullscreenHandler.FullScreenFocusChange -= FullScreenFocusChange;
          ExitFullscreen();
        }
        else
        {
          FullscreenHandler = null;
        }

        SingletonBase<WindowFocusObserver>.Instance.WindowShapeChanged -= OnWindowShapeChanged;

        if (RunningProcess == null)
        {
          return;
        }

        try
        {
          // The field is cleared before the shutdown so IsGameRunning and the activation handlers
          // stop treating the game as live.
          var process = RunningProcess;
          RunningProcess = null;

          // CloseMainWindow asks the game to close, and the whole process tree is then killed
          // without waiting for that request.
          if (!process.HasExited)
          {
            process.CloseMainWindow();
            KillProcess(process);
          }
        }
        catch (InvalidOperationException)
        {
          // a new game was loaded and reused threads
        }
        catch (Exception e)
        {
          SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
        }

        if(isGameTimeRunning){
          isGameTimeRunning = false;
          SendGameTimeAsyncRequest(GametimeEnd, gameId);
        }
      }
    }

    /// <summary>
    /// Keeps the game window centered in the play area at its own size when its size differs from
    /// DesiredGameSize. It ignores other windows, the state before a game window is reported, the
    /// state before any size is applied, and fullscreen. Example: play area at (0,0) 800x600 and
    /// window 640x480 gives x = (800-640)/2 = 80 and y = (600-480)/2 = 60.
    /// </summary>
    public void OnWindowShapeChanged(object sender, HwndChangedEventArgs args)
    {
      if (args.NewHandle != HostPanelHandle || HostPanelHandle == OriginalPanelHandle)
      {
        return;
      }
      if (DesiredGameSize.Width == 0 && DesiredGameSize.Height == 0)
      {
        return;
      }
      if (FullscreenHandler != null && FullscreenHandler.Fullscreen)
      {
        return;
      }

      NativeHelpers.RECT rect;
      NativeHelpers.GetWindowRect(HostPanelHandle, out rect);

      int width = rect.Right - rect.Left;
      int height = rect.Bottom - rect.Top;

      if (width != DesiredGameSize.Width || height != DesiredGameSize.Height)
      {
        var nativeGamePlayArea = MainView.GetNativeGamePlayArea();
        var x = nativeGamePlayArea.X + ((nativeGamePlayArea.Width - width) / 2);
        var y = nativeGamePlayArea.Y + ((nativeGamePlayArea.Height - height) / 2);

        NativeHelpers.MoveWindow(HostPanelHandle, x, y, width, height, true);
      }
    }

    /// <summary>
    /// Detaches the game window from the panel by giving it no parent, then wraps it in a
    /// fullscreen handler. The tip and the foreground call are posted to the tooltip window's
    /// thread. It does nothing when no process is running or fullscreen is already on.
    /// </summary>
    public void EnterFullscreen()
    {
      if (RunningProcess == null || FullscreenHandler != null && FullscreenHandler.Fullscreen)
      {
        return;
      }

      NativeHelpers.SetParent(HostPanelHandle, IntPtr.Zero);

      FullscreenHandler = new WindowFullscreenHandler(HostPanelHandle);
      FullscreenHandler.FullScreenFocusChange += FullScreenFocusChange;

      FullScreenTooltipWindow.BeginInvoke(new Action(() =>
      {
        FullScreenTooltipWindow.RenderNotification("Press ALT + ENTER to exit fullscreen");
        NativeHelpers.SetForegroundWindow(HostPanelHandle);
      }));

      FullscreenHandler.SetFullscreen(true);

      GameEnteringFullscreen?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>
    /// Undoes EnterFullscreen: stops the tip, notifies listeners, leaves fullscreen, re-parents the
    /// game window into the original panel and then fits it to the play area.
    /// </summary>
    public void ExitFullscreen()
    {
      if (FullscreenHandler == null || !FullscreenHandler.Fullscreen)
      {
        return;
      }

      FullScreenTooltipWindow.Invoke(new Action(() =>
      {
        FullScreenTooltipWindow.StopTooltipDisplay();
      }));

      GameExitingFullscreen?.Invoke(null, EventArgs.Empty);

      FullscreenHandler.SetFullscreen(false);
      FullscreenHandler.FullScreenFocusChange -= FullScreenFocusChange;
      FullscreenHandler = null;

      NativeHelpers.SetParent(HostPanelHandle, OriginalPanelHandle);

      ResizePanel();
    }

    /// <summary>
    /// Losing focus in fullscreen hides the exit tip; the call is marshalled to the tooltip
    /// window's thread.
    /// </summary>
    private void FullScreenFocusChange(object sender, FocusChangeEventArgs args)
    {
      if (args.Change == FocusChangeEventArgs.FocusChange.Lost)
      {
        FullScreenTooltipWindow.Invoke(new Action(() =>
        {
          FullScreenTooltipWindow.StopTooltipDisplay();
        }));
      }
    }

    /// <summary>
    /// Toggles only when a game process exists and either the main form has focus or the game
    /// window is in the foreground.
    /// </summary>
    public void ToggleGameFullscreenHotKeyPressed(bool mainFormHasFocus)
    {
      if(RunningProcess == null)
      {
        return;
      }

      var foregroundWindow = NativeHelpers.GetForegroundWindow();

      if (!mainFormHasFocus && foregroundWindow != HostPanelHandle)
      {
        return;
      }

      if (FullscreenHandler == null || !FullscreenHandler.Fullscreen)
      {
        EnterFullscreen();
      }
      else
      {
        ExitFullscreen();
      }
    }

    /// <summary>
    /// Returns null when HostPanelHandle is zero; otherwise it captures whichever window the handle
    /// points to, the panel or the game window.
    /// </summary>
    public ScreenShot TakeScreenshot()
    {
      ScreenShot screen = null;
      if (HostPanelHandle != IntPtr.Zero)
      {
        screen = ScreenShooter.TakeScreenshot(HostPanelHandle);
      }
      return screen;
    }

    /// <summary>
    /// Exit code 0 returns to the home page. Any other code, or an exception while reading it,
    /// raises GameCrashed with the id captured before Cleanup cleared it.
    /// </summary>
    private void GameExited(object sender, GameExitedEventArgs e)
    {
      string gameId = RunningGameId;
      Cleanup();

      try
      {
        if (e.GameProcess.ExitCode == 0)
        {
          MainForm.LoadHomePage();
          return;
        }
      }
      catch { }

      GameCrashed?.Invoke(this, new StringEventArgs(gameId));
      SingletonBase<LoggingManager>.Instance.LogNativeGameState("unity_game_crashed", gameId);
    }

    private void MainFormClosing(object sender, EventArgs e)
    {
      Cleanup();
    }

    /// <summary>
    /// The handler removes itself first, so it acts once per launch. The engine panel is then
    /// hidden and the game torn down.
    /// </summary>
    public void MainFormBrowserNavigation(object sender, AddressChangedEventArgs e)
    {
      MainView.RemoveBrowserNavigationHandler(NavigationEventHandler);

      MainForm.SafeBeginInvoke(() => MainView.DeactivateEnginePanel(this));
      Cleanup();
    }

    public static string GetGameDirectoryPath(string gameId)
    {
      return Path.Combine(FileHelper.GamesDirectory, gameId);
    }

    /// <summary>
    /// A folder name reported by SegmentedGameStatus takes precedence over the passed version,
    /// giving GamesDirectory/gameId/folder.
    /// </summary>
    public string GetGameDirectoryVersionPath(string gameId, string version)
    {
      var segmentedVersion = SegmentedGameStatus.GetFolderName(gameId);
      var versionName = segmentedVersion ?? version;
      return Path.Combine(GetGameDirectoryPath(gameId), versionName);
    }

    public string GetFileDownloadPath(string gameId, string version)
    {
      // Example: game "42" gives "<version folder>/42.zip".
      return Path.Combine(GetGameDirectoryVersionPath(gameId, version), gameId + GetDownloadFileExtension());
    }

    /// <summary>
    /// Counts as downloaded only when the version folder exists, needs no redownload and no
    /// download for the game is in progress.
    /// </summary>
    public bool IsGameDownloaded(string gameId, string versionNumber)
    {
      var gameDirectory = GetGameDirectoryVersionPath(gameId, versionNumber);
      return FileHelper.DirectoryExists(gameDirectory) && !NeedToRedownload(gameDirectory, versionNumber, gameId) && !IsGameDownloadInProgress(gameId);
    }

    public bool IsGameDownloadInProgress(string gameId)
    {
      return SingletonBase<DownloadClient>.Instance.IsDownloadAlreadyOccurring(gameId);
    }

    /// <summary>
    /// Empties an existing version folder whose contents call for a redownload, unless a download
    /// for that game is running. It deletes the top-level files first and then each child
    /// directory, logging and skipping any deletion that fails. The folder is then created if
    /// missing.
    /// </summary>
    public void CreateDirectoryForGame(string gameId, string versionNumber)
    {
      var gameDirectory = GetGameDirectoryVersionPath(gameId, versionNumber);
      if (FileHelper.DirectoryExists(gameDirectory) && NeedToRedownload(gameDirectory, versionNumber, gameId) && !IsGameDownloadInProgress(gameId))
      {
        var invalidFiles = Directory.GetFiles(gameDirectory).Where(file => Path.GetFileName(file) != null);
        foreach (var file in invalidFiles)
        {
          try
          {
            FileHelper.DeleteFile(file);
          }
          catch (Exception e)
          {
            SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
          }
        }

        var directories = FileHelper.GetChildDirectories(gameDirectory);
        if (directories != null)
        {
          foreach (var directory in directories)
          {
            try
            {
              FileHelper.DeleteDirectory(directory, true);
            }
            catch (Exception e)
            {
              SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
            }
          }
        }
      }
      FileHelper.CreateDirectory(gameDirectory);
    }

    /// <summary>
    /// True when SegmentedGameStatus asks for it, when the folder is missing, or when it has no
    /// top-level files; subdirectories alone do not count as content.
    /// </summary>
    protected virtual bool NeedToRedownload(string gameDirectory, string versionNumber, string gameId)
    {
      if (SegmentedGameStatus.ShouldReDownload(gameId, versionNumber))
      {
        return true;
      }

      var directoryExists = FileHelper.DirectoryExists(gameDirectory);
      if (directoryExists)
      {
        var files = FileHelper.GetChildFiles(gameDirectory);
        return files == null || files.Length == 0;
      }
      return true;
    }

    /// <summary>
    /// Tokens are stored under RunningGameId, so these saves belong to whichever game is running at
    /// the time.
    /// </summary>
    public void SaveAccessToken(string accessToken)
    {
      SingletonBase<AccessTokenManager>.Instance.AddGameAccessToken(RunningGameId, accessToken);
    }

    public string GetAccessToken(string gameId)
    {
      return SingletonBase<AccessTokenManager>.Instance.GetGameAccessToken(gameId);
    }

    public void SaveAccessTokenWithMetaData(LoginResponse response)
    {
      string responseJsonString = JsonConvert.SerializeObject(response.ToDictionary());
      SingletonBase<AccessTokenManager>.Instance.AddGameAccessTokenWithMetaData(RunningGameId, responseJsonString);
    }

    public string GetAccessTokenWithMetaData(string gameId)
    {
      return SingletonBase<AccessTokenManager>.Instance.GetGameAccessTokenWithMetaData(gameId);
    }

    /// <summary>
    /// The pipe thread records its native id and assigns NamedPipeServer before RunServer blocks;
    /// InitializeGame waits for that assignment. The server is disposed when RunServer returns.
    /// </summary>
    protected void RunNamedPipeServer(bool lowIntegrity)
    {
      if (NamedPipeThreadId != 0)
      {
        // in case the old thread is still running, shut it down
        CancelNamedPipeThread();
      }

      var runPipeThread = new Thread(() =>
      {
        NamedPipeThreadId = NativeHelpers.GetCurrentThreadId();

        using (var server = NamedPipeServer = new MainFormNamedPipeServer(MainForm, this))
        {
          server.RunServer(lowIntegrity);
        }
      });
      runPipeThread.Start();
    }

    /// <summary>
    /// Cancels the pipe thread's blocking IO and then disposes and clears the server, so
    /// NamedPipeServerName reads null again for the next launch.
    /// </summary>
    protected void CancelNamedPipeThread()
    {
      if (NamedPipeThreadId != 0)
      {
        NativeHelpers.CancelSynchronousIo(NamedPipeThreadId);
        NamedPipeThreadId = 0;
      }
      // Closing the pipe ends a read that CancelSynchronousIo cannot reach (e.g. under Mono).
      NamedPipeServer?.Dispose();
      NamedPipeServer = null;
    }

    /// <summary>
    /// Checks the stored token of the running game against PremiumProductId.
    /// </summary>
    public bool HasLicenseForRunningGame()
    {
      return HasLicenseForGame(GetAccessToken(RunningGameId), PremiumProductId, RunningGameId);
    }

    /// <summary>
    /// Returns false when the token, game id or product id is empty. Otherwise it returns the
    /// cached answer or asks the Graph purchases endpoint for premium purchases. Only the first
    /// purchase decides: it must match productId and have payment_action_type "charge". An error or
    /// empty data returns false without caching, so the next call asks again.
    /// </summary>
    private bool HasLicenseForGame(string accessToken, string productId, string gameId)
    {
      if (string.IsNullOrEmpty(accessToken) || string.IsNullOrEmpty(gameId) || string.IsNullOrEmpty(productId))
      {
        return false;
      }

      if (HasLicense != null)
      {
        return (bool)HasLicense;
      }

      var graphRequest = new GraphRequest($"/{gameId}/purchases", GraphRequestMethod.Get, accessToken);
      graphRequest.AddParameter("is_premium", "1");

      var result = graphRequest.Run();
      if (result.TryGetValue("error", out _) || !result.TryGetValue("data", out var purchases) || !purchases.HasValues)
      {
        return false;
      }

      var firstPurchase = purchases.First;
      HasLicense = firstPurchase.HasValues && firstPurchase["product_id"]?.ToObject<string>() == productId && firstPurchase["payment_action_type"]?.ToObject<string>() == "charge";
      return (bool)HasLicense;
    }

    /// <summary>
    /// Prunes every game folder under GamesDirectory so only its highest version folder stays. An
    /// exception that escapes one game's pruning ends the loop over the remaining games and is
    /// logged.
    /// </summary>
    public static void DeleteOldGameVersions()
    {
      var directories = FileHelper.GetChildDirectories(FileHelper.GamesDirectory)?.ToList();
      if (directories == null)
      {
        return;
      }

      try
      {
        directories.ForEach(DeleteOldGameVersions);
      }
      catch (Exception e)
      {
        SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
      }

    }

    /// <summary>
    /// Example: folders "1", "2" and "10" sort to 1, 2, 10; "10" is kept and "1" and "2" are
    /// deleted. A single version folder leaves nothing to delete, and each failed deletion is
    /// logged without stopping the rest.
    /// </summary>
    private static void DeleteOldGameVersions(string gameDirectory)
    {
      var versions = FileHelper.GetChildDirectories(gameDirectory)?.ToList();
      if (versions == null || versions.Count == 0)
      {
        return;
      }

      versions = versions.Select(FileHelper.GetFileNameWithoutExtension).ToList();
      versions.Sort(gameVersionComparison);
      versions.Remove(versions.Last());

      versions.ForEach(version =>
      {
        try
        {
          var pathToDelete = Path.Combine(gameDirectory, version);
          FileHelper.DeleteDirectory(pathToDelete, true);
        }
        catch (Exception e)
        {
          SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
        }
      });
    }

    /// <summary>
    /// For a compressed download, deletes the old gameId_Data folder, which a game still exiting
    /// may hold, with up to five tries 100 ms apart. It then unzips the archive into the version
    /// folder and removes the archive. Any failure during extraction deletes the whole version
    /// folder and raises GameDownloadFailed so the game is fetched again. Success raises
    /// GameDownloadCompleted with the same launcher.
    /// </summary>
    public void HandleGameDownloadCompleted(string gameId, string version, IGameLauncher gameLauncher, bool isCompressed = true)
    {
      try
      {
        string gameDirectoryVersionPath = GetGameDirectoryVersionPath(gameId, version);
        string fileDownloadPath = GetFileDownloadPath(gameId, version);

        // Windows OS doesn't have a getexitcodethread when in low-integrity mode, so we know
        // the game exited once we can write to the target directory
        var gameDataFolder = Path.Combine(gameDirectoryVersionPath, gameId + "_Data");

        // Retry deleting the target Data directory that is in use by the game that hasn't quite exited yet, otherwise fail.
        for (var i = 0; i < 5; i++)
        {
          if (!FileHelper.DirectoryExists(gameDataFolder))
          {
            break;
          }

          try
          {
            if (isCompressed)
            {
              FileHelper.DeleteDirectory(gameDataFolder, true);
            }
          }
          catch (Exception e)
          {
            SingletonBase<LoggingManager>.Instance.LogException(new Exception($"Failed to delete target Data directory after downloading {gameId} and before extracting, caused by: {e.Message}"), caught: true);
          }

          Thread.Sleep(100);
        }

        if (isCompressed)
        {
          FileHelper.Unzip(fileDownloadPath, gameDirectoryVersionPath);
        }

        try
        {
          FileHelper.DeleteFile(fileDownloadPath);
        }
        catch (Exception e)
        {
          SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
        }

        SingletonBase<LoggingManager>.Instance.LogNativeGameState("unity_game_extracted", gameId);
      }
      catch (Exception e)
      {
        try
        {
          if (isCompressed)
          {
            FileHelper.DeleteDirectory(GetGameDirectoryVersionPath(gameId, version), true);
          }
        }
        catch (Exception ex)
        {
          SingletonBase<LoggingManager>.Instance.LogException(new Exception($"Failed to delete target Data directory before forcing redownload, caused by: {ex.Message}"), caught: true);
        }

        Thread.Sleep(100);

        GameDownloadFailed?.Invoke(this, EventArgs.Empty);
        SingletonBase<LoggingManager>.Instance.LogException(new Exception($"Forcing a redownload of {gameId} due to this issue: " + e.Message), caught: true);

        return;
      }

      GameDownloadCompleted?.Invoke(this, new GameDownloadCompleteEventArgs(gameId, version, gameLauncher));
    }

    /// <summary>
    /// Under ProcessLock, a null process or an InvalidOperationException from HasExited both count
    /// as not running.
    /// </summary>
    public bool IsGameRunning()
    {
      lock (ProcessLock)
      {
        if (RunningProcess == null)
        {
          return false;
        }

        try
        {
          return !RunningProcess.HasExited;
        }
        catch (InvalidOperationException)
        {
          // no associated process with the object, meaning it is not running
        }
        catch (Exception e)
        {
          SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
        }

        return false;
      }
    }

    /// <summary>
    /// Kills every process named gameId plus ".exe" and then invokes the callback even if the kill
    /// failed. An empty id or "0" returns at once, and the callback is not called.
    /// </summary>
    public void WaitForRunningGameToExit(string gameId, Action callback)
    {
      // Game Roomless games will have an empty/nonexistent gameId and this shouldn't be called
      if (string.IsNullOrEmpty(gameId) || gameId == "0")
      {
        return;
      }

      try
      {
        FileHelper.KillAllProcessesByName(gameId + GetExecutableExtension(), true);
      }
      catch (Exception e)
      {
        SingletonBase<LoggingManager>.Instance.LogException(new Exception(string.Format("Failed to stop process by name: {0} because {1}", gameId + GetExecutableExtension(), e.Message)), caught: true);
      }
      callback.Invoke();
    }

    /// <summary>
    /// Builds "/pn &lt;pipe&gt;", adds the UTF-8 token in base64 and any app request ids joined by
    /// commas. A launch-file marker is replaced by that string in place; otherwise the string is
    /// prepended. Example: ["-w"] gives "/pn P -w"; ["-a", "$gameroom_args"] gives "-a /pn P". The
    /// launcher is subscribed before it launches, so its events during the launch are handled.
    /// Returns false on any exception.
    /// </summary>
    protected bool InitializeGame(string executablePath, IGameLauncher gameLauncher, string accessToken, List<string> launchFileArguments)
    {
      GameInitializing?.Invoke(this, EventArgs.Empty);

      lock (ProcessLock)
      {
        try
        {
          RunNamedPipeServer(UnityGameLauncher.SecurityModel == CampfireStandaloneSecurityModel.LowIntegrity);
          // Polls once a second while holding ProcessLock, until the pipe thread publishes the
          // server.
          while (NamedPipeServerName == null)
          {
            //waiting for server to create a NamedPipeServerName
            Thread.Sleep(1000);
          }
          var gameroomArguments = $"/pn {NamedPipeServerName}";
          if (!string.IsNullOrEmpty(accessToken))
          {
            // The token is base64 encoded before it is quoted into the command line.
            accessToken = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(accessToken));
            gameroomArguments += $" /access_token \"{accessToken}\"";
          }
          if (GameEnvironment.AppRequestIds?.Count > 0)
          {
            gameroomArguments += $" /app_request_ids \"{string.Join(",", GameEnvironment.AppRequestIds)}\"";
          }

          var includedGameroomArguments = false;
          var launchFileArgumentsString = string.Empty;
          if(launchFileArguments.Count > 0){
            launchFileArgumentsString = string.Join(" ", launchFileArguments.Select(x => {
              if(x == GameroomArgumentLaunchFile){
                includedGameroomArguments = true;
                return gameroomArguments;
              }
              return x;
            }));
          }
          if(!includedGameroomArguments){
            launchFileArgumentsString = (gameroomArguments + " " + launchFileArgumentsString).TrimEnd();
          }

          SubscribeToGameLauncher(gameLauncher);
          GameLauncher = gameLauncher;

          return MainForm != null && gameLauncher.InitializeGame(MainForm, HostPanelHandle, executablePath, launchFileArgumentsString);
        }
        catch (Exception e)
        {
          SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
          return false;
        }
      }
    }

    /// <summary>
    /// The handler is kept in a field so Cleanup can detach this exact delegate from the process.
    /// </summary>
    protected void SetUpHandlersOnProcess(Process process)
    {
      process.EnableRaisingEvents = true;

      GameExitedEventHandler = (object sender, EventArgs e) => GameExited(sender, new GameExitedEventArgs(process));
      process.Exited += GameExitedEventHandler;
    }

    protected void MainFormActivated(object sender, EventArgs e)
    {
      if (RunningProcess != null)
      {
        ActivateWindow();
      }
    }

    protected void MainFormDeactivate(object sender, EventArgs e)
    {
      if (RunningProcess != null)
      {
        DeactivateWindow();
      }
    }

    /// <summary>
    /// Each activation also starts game time if it is stopped, and DeactivateWindow ends it, so
    /// start and end requests follow the window's focus.
    /// </summary>
    private void ActivateWindow()
    {      
      NativeHelpers.ActivateWindow(HostPanelHandle);
      if(!isGameTimeRunning){
        isGameTimeRunning = true;
        SendGameTimeAsyncRequest(GametimeStart, RunningGameId);
      }
    }

    private void DeactivateWindow()
    {
      NativeHelpers.DeactivateWindow(HostPanelHandle);
      if(isGameTimeRunning){
        isGameTimeRunning = false;
        SendGameTimeAsyncRequest(GametimeEnd, RunningGameId);
      }
    }

    private void KillProcess(Process process)
    {
      try
      {
        KillProcessAndChildren(process.Id);
      }
      catch (Exception e)
      {
        SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
      }
    }

    /// <summary>
    /// Finds child processes by parent id through a WMI Win32_Process query and recurses
    /// depth-first, so children are killed before their parent. ArgumentException from
    /// GetProcessById means the process has already gone.
    /// </summary>
    static private void KillProcessAndChildren(int pid)
    {
      using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("Select * From Win32_Process Where ParentProcessID=" + pid))
      using (ManagementObjectCollection children = searcher.Get())
      {
        foreach (ManagementObject mo in children)
        {
          KillProcessAndChildren(Convert.ToInt32(mo["ProcessID"]));
        }
      }
      try
      {
        var process = Process.GetProcessById(pid);
        process.Kill();
      }
      catch (System.ArgumentException)
      {
        // Process already exited.
      }
    }

    private void HandlePanelResize(object sender, EventArgs e)
    {
      if (RunningProcess != null)
      {
        ResizePanel();
      }
    }

    /// <summary>
    /// Skipped in fullscreen and during a form drag; ResizeEnd calls ResizeGameToContainer itself
    /// once the drag ends.
    /// </summary>
    public void ResizePanel()
    {
      if (FullscreenHandler != null && FullscreenHandler.Fullscreen)
      {
        return;
      }

      if (MainFormIsResizing)
      {
        return;
      }

      ResizeGameToContainer();
    }

    /// <summary>
    /// Moves the game window onto the play area and records that size for OnWindowShapeChanged; an
    /// area with zero width or height changes nothing. The call also reactivates the window, which
    /// can start game time.
    /// </summary>
    public void ResizeGameToContainer()
    {
      var gameRectangle = MainView.GetNativeGamePlayArea();
      if (gameRectangle.Width > 0 && gameRectangle.Height > 0)
      {
        NativeHelpers.MoveWindow(
          HostPanelHandle,
          gameRectangle.X,
          gameRectangle.Y,
          gameRectangle.Width,
          gameRectangle.Height,
          true);
        DesiredGameSize = new Size(gameRectangle.Width, gameRectangle.Height);

        ActivateWindow();
      }
    }

    /// <summary>
    /// Accepts ".exe", ".fb" and ".fbunity" as launchable files.
    /// </summary>
    public bool HasValidExecutableExtension(string file) {
        var extension = FileHelper.GetFileExtension(file);
        return extension == GetExecutableExtension() || extension == ".fb" || extension == ".fbunity";
    }

    public string GetExecutableExtension()
    {
      return ".exe";
    }

    protected string GetDownloadFileExtension()
    {
      return ".zip";
    }

    /// <summary>
    /// Looks for the launch target in the version folder, then only in its first subdirectory, and
    /// returns null if neither has one. GetDirectories yields full paths, so Path.Combine returns
    /// that subdirectory path unchanged.
    /// </summary>
    public string GetFileExecutablePath(string gameId, string version)
    {
      var gameDirectory = GetGameDirectoryVersionPath(gameId, version);
      var executable = GetExecutableFileInDir(gameDirectory);
      if(executable != null){
        return executable;
      }

      var subdirectories = Directory.GetDirectories(gameDirectory);
      if (subdirectories.Any())
      {
        return GetExecutableFileInDir(Path.Combine(gameDirectory, subdirectories[0]));
      }

      return null;
    }

    /// <summary>
    /// The first word of the launch file wins; without a launch file, the first child file with a
    /// valid extension is used.
    /// </summary>
    private string GetExecutableFileInDir(string gameDirectory){
      var relativeFileToLaunch = GetRelativeFileToLaunchFromLaunchFileContents(GetLaunchFileContents(gameDirectory));
      if (!string.IsNullOrEmpty(relativeFileToLaunch))
      {
        return Path.Combine(gameDirectory, relativeFileToLaunch);
      }

      return FileHelper.GetChildFiles(gameDirectory).FirstOrDefault(HasValidExecutableExtension);
    }

    /// <summary>
    /// An empty string stands for "no launch file": it gives an empty first word, so callers fall
    /// back to a file scan, and it gives no arguments.
    /// </summary>
    private static string GetLaunchFileContents(string gameDirectory) {
      var launchFile = Path.Combine(gameDirectory, "launch");
      if (!FileHelper.FileExists(launchFile))
      {
        return string.Empty;
      }

      return FileHelper.FileReadAllText(launchFile).Trim();
    }

    /// <summary>
    /// Example: "game.exe -a -b" gives "game.exe" here and ["-a", "-b"] from
    /// GetArgumentsFromLaunchFileContents; the split is on single spaces.
    /// </summary>
    private static string GetRelativeFileToLaunchFromLaunchFileContents(string contents){
      return contents.Split(' ').First();
    }

    protected static List<string> GetArgumentsFromLaunchFileContents(string contents){
      return contents.Split(' ').Skip(1).ToList();
    }

    /// <summary>
    /// An .exe path is launched directly; any other file is read as launch-file text resolved
    /// relative to its own folder. No token is passed. If no process has been reported by the time
    /// InitializeGame returns, the launch is cleaned up.
    /// </summary>
    public void RunGameFromPath(IGameLauncher gameLauncher, string path)
    {
      if (IsGameRunning())
      {
        Cleanup();
      }

      var runFileLocation = path;
      var arguments = new List<string>();
      if (FileHelper.GetFileExtension(path) != GetExecutableExtension())
      {
        var contents = File.ReadAllText(path);
        runFileLocation = Path.Combine(FileHelper.GetParentDirectory(path), GetRelativeFileToLaunchFromLaunchFileContents(contents));
        arguments = GetArgumentsFromLaunchFileContents(contents);
      }

      InitializeGame(runFileLocation, gameLauncher, null, arguments);
      if (RunningProcess == null)
      {
        Cleanup();
        return;
      }

      MainForm.SafeBeginInvoke(() => MainView.ActivateEnginePanel(this));
    }

    /// <summary>
    /// Paired with UnsubscribeFromGameLauncher in Cleanup; a null launcher is ignored by both.
    /// </summary>
    private void SubscribeToGameLauncher(IGameLauncher gameLauncher)
    {
      if (gameLauncher == null) return;

      gameLauncher.GameExited += GameExited;
      gameLauncher.ResizePanel += ResizePanel;
      gameLauncher.HwndChanged += GameHwndChanged;
      gameLauncher.GameProcessCreated += GameProcessCreated;
    }

    private void UnsubscribeFromGameLauncher(IGameLauncher gameLauncher)
    {
      if (gameLauncher == null) return;

      gameLauncher.GameExited -= GameExited;
      gameLauncher.ResizePanel -= ResizePanel;
      gameLauncher.HwndChanged -= GameHwndChanged;
      gameLauncher.GameProcessCreated -= GameProcessCreated;
    }

    private void GameProcessCreated(object sender, GameProcessCreatedEventArgs e)
    {
      lock (ProcessLock)
      {
        RunningProcess = e.GameProcess;
      }
    }

    /// <summary>
    /// A handle change before any process is reported is ignored; after that, native calls target
    /// the game's window.
    /// </summary>
    private void GameHwndChanged(object sender, HwndChangedEventArgs e)
    {
      lock (ProcessLock)
      {
        if (RunningProcess == null)
        {
          return;
        }

        HostPanelHandle = e.NewHandle;
      }
    }

    private void ResizePanel(object sender, EventArgs e)
    {
      ResizePanel();
    }

    /// <summary>
    /// Chooses the Unity launcher when asked, otherwise the generic one.
    /// </summary>
    public static IGameLauncher CreateGameLauncher(bool unity)
    {
      if (unity)
      {
        return new UnityGameLauncher();
      }
      return new GenericGameLauncher();
    }
  }
}
