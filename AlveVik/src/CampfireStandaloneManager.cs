/*
 * Launches downloaded Unity game executables inside the main form's host panel. It either passes
 * the panel to the game as its parent window, or starts a low-integrity process and reparents its
 * window afterwards. InitializeGame starts the named pipe server, builds the arguments and picks a
 * launch routine by SecurityModel, all under _processLock. Once the game window is found it
 * replaces the panel in _hostPanelHandle, so activation and resizing act on the game; Cleanup
 * restores the panel and stops the process. HandleGameDownloadCompleted unpacks downloads into the
 * folder layout that NeedToRedownload checks.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Text;
using LowIntegrity;

namespace AlveVik
{
	public class CampfireStandaloneManager : GameEngineManager
	{
		public enum CampfireStandaloneSecurityModel
		{
			None = 0,
			LowIntegrity = 1,
			UserSandbox = 2,
		}

		const uint SW_SHOW = 5;
		
		/// <summary>
		/// Read by InitializeGame on every launch to choose the launch routine.
		/// </summary>
		public CampfireStandaloneSecurityModel SecurityModel;
		/// <summary>
		/// The panel's own handle, kept so Cleanup can put it back into _hostPanelHandle.
		/// </summary>
		IntPtr _originalPanelHandle;
		/// <summary>
		/// Starts as the panel handle; after a launch it holds the game window handle, which
		/// activation, deactivation and resizing act on.
		/// </summary>
		IntPtr _hostPanelHandle;
		Process _runningProcess;
		/// <summary>
		/// Kept so Cleanup can unsubscribe the same delegate from Exited.
		/// </summary>
		EventHandler _gameExitedEventHandler;
		/// <summary>
		/// Guards _runningProcess and _hostPanelHandle across the UI thread, the thread pool and
		/// the process Exited callback.
		/// </summary>
		object _processLock = new object();

		public override void Initialize (MainForm mainForm)
		{
			base.Initialize (mainForm);
			_hostPanelHandle = HostPanel.Handle;
			_originalPanelHandle = HostPanel.Handle;
			HostPanel.Resize += HandleCampfirePanelResize;
			Initialized = true;
		}

		public override bool IsGameRunning ()
		{
			lock (_processLock) {
				if (_runningProcess == null) {
					return false;
				}

				try {
					return !_runningProcess.HasExited;
				} catch (InvalidOperationException) { //game closed by user but not cleared yet (Close() hasn't finished)
				} catch (Exception e) {
					LoggingManager.Instance.LogException (e, true);
				}
			}
			return false;
		}

		public override void RunGame(string gameId, string version)
		{
			ThreadPool.QueueUserWorkItem ((object context) => {
				HostGame (gameId, version);
			});
		}

		public void RunGameFromPath(string path)
		{
			// A path launch replaces any running game first. The path is passed as the game id
			// with no version, so InitializeGame requests no access token.
			if (IsGameRunning ()) {
				Cleanup ();
			}

			if (!InitializeGame (path, null, true)) {
				Cleanup ();
			} else {
				MainForm.SafeBeginInvoke (() => {
					MainForm.ActivateEnginePanel (this);
				});
			}
		}

		public override void WaitForRunningGameToExit (string gameId, Action callback)
		{
			// An empty id or "0" returns without invoking callback.
			if (string.IsNullOrEmpty (gameId) || gameId == "0") {
				return;
			}

			try {
				// Kills every process named after the renamed executable, e.g. "123.fbunity" for
				// id "123". The callback runs whether or not the kill succeeded.
				FileHelper.KillAllProcessesByName (gameId + GetExecutableExtension (), true);
			} catch (Exception e) {
				LoggingManager.Instance.LogException (
					new Exception (string.Format ("Failed to stop process by name: {0} because {1}", gameId + GetExecutableExtension (), e.Message)), true);
			}
			callback ();
		}

		public override void HandleGameDownloadCompleted (string gameId, string version)
		{
			try {
				string gameDirectoryPath = GetGameDirectoryVersionPath (gameId, version);
				string downloadedFilePath = GetFileDownloadPath (gameId, version);

				string dataDirectoryPath = Path.Combine (gameDirectoryPath, string.Format ("{0}_Data", gameId));

				// Clears an old {gameId}_Data folder before unzipping, with up to five attempts
				// 100 ms apart and an early stop once it is gone; extraction proceeds even if it
				// remains.
				for (int tries = 0; tries < 5; tries++) {
					if (!FileHelper.DirectoryExists (dataDirectoryPath)) {
						break;
					}

					try {
						FileHelper.DeleteDirectory (dataDirectoryPath, true);
					} catch (Exception e) {
						LoggingManager.Instance.LogException (
							new Exception (string.Format ("Failed to delete target Data directory after downloading {0} and before extracting, caused by: {1}", gameId, e.Message)), true);
					}
					Thread.Sleep (100);
				}

				FileHelper.Unzip (downloadedFilePath, gameDirectoryPath);

				try {
					FileHelper.DeleteFile (downloadedFilePath);
				} catch (Exception e) {
					LoggingManager.Instance.LogException (e, true);
				}

				// Renames the first top-level .exe to the id plus ".fbunity", e.g. Game.exe
				// becomes 123.fbunity for id "123". With no .exe, First throws and control goes to
				// the redownload path below.
				FileHelper.MoveFile (Directory.GetFiles (gameDirectoryPath).First (file => Path.GetExtension (file) == ".exe"),
					Path.Combine (gameDirectoryPath, string.Format ("{0}{1}", gameId, GetExecutableExtension ())));

				// The extracted data folder is the first subdirectory whose name does not start
				// with the id, e.g. Game_Data, and it is moved to 123_Data.
				string dataDirOriginal = Directory.GetDirectories (gameDirectoryPath).FirstOrDefault (directory => !FileHelper.GetFileNameWithoutExtension (directory).StartsWith (gameId));
				if (dataDirOriginal == null) {
					throw new Exception (string.Format ("{0} Data directory does not exist when trying to be renamed.", gameId));
				}

				FileHelper.MoveDirectory (dataDirOriginal, dataDirectoryPath);

				LoggingManager.Instance.LogNativeGameState ("unity_game_extracted", gameId);
			} catch (Exception e) {
				// Any failure deletes the whole version folder, refreshes the page and returns
				// without reporting the download as finished.
				try {
					FileHelper.DeleteDirectory (GetGameDirectoryVersionPath (gameId, version), true);
				} catch (Exception ex) {
					LoggingManager.Instance.LogException (
						new Exception (string.Format ("Failed to delete target Data directory before forcing redownload, caused by: {0}", ex.Message)), true);
				}
				Thread.Sleep (100);
				MainForm.RefreshPage ();
				LoggingManager.Instance.LogException (new Exception (string.Format ("Forcing a redownload of {0} due to this issue: ", gameId) + e.Message), true);
				return;
			}

			MainForm.NativeGameDownloadFinished (gameId, version, this);
			MainForm.CallLocalLibraryChangeCallback ();
		}

		protected override bool InitializeGame (string gameId, string version, bool runFromPath = false)
		{
			MainForm.SafeBeginInvoke (MainForm.HideControlsOnFrameLoadEnd);
			lock (_processLock) {
				try {
					RunNamedPipeServer (SecurityModel != CampfireStandaloneSecurityModel.None); //no need for writting rights on named pipe server for other models
					// Polls once a second until the pipe server has published its name, still
					// holding _processLock.
					while (NamedPipeServerName == null) {
						Thread.Sleep (1000);
					}

					string accessToken = null;
					if(!runFromPath) {
						accessToken = GetAccessToken (gameId);
					}

					// Example: pipe "p1" and token "abc" give /pn p1 /access_token "YWJj", the
					// token being Base64 of its UTF-8 bytes.
					string extraArgs = string.Format ("/pn {0}", NamedPipeServerName);
					if (accessToken != null) {
						accessToken = Convert.ToBase64String(Encoding.UTF8.GetBytes(accessToken));
						extraArgs += string.Format (" /access_token \"{0}\"", accessToken);
					}

					// For a path launch, gameId is itself the executable path.
					string gameFilePath = runFromPath ? gameId : GetFileExecutablePath (gameId, version);
					bool result = false;
					switch (SecurityModel) {
					case CampfireStandaloneSecurityModel.None:
						result = RunWithNoSecurity (gameFilePath, extraArgs);
						break;
					case CampfireStandaloneSecurityModel.LowIntegrity:
						result = RunWithLowIntegrity (gameFilePath, extraArgs);
						break;
					case CampfireStandaloneSecurityModel.UserSandbox:
						result = RunWithUserSandbox (gameFilePath, extraArgs);
						break;
					default:
						throw new Exception (string.Format ("Trying to run Unity game with invalid security model: {0}", SecurityModel));
					}

					LoggingManager.Instance.LogNativeGameState ("unity_game_launched", gameId);
					return result;
				} catch (Exception e) {
					LoggingManager.Instance.LogException (e, true);
					return false;
				}
			}
		}

		bool RunWithNoSecurity(string fileExecutablePath, string arguments)
		{
			// The panel handle is given to the game as its parent window on the command line, as a
			// 32-bit integer.
			arguments += string.Format (" -parentHWND {0}", _hostPanelHandle.ToInt32 ());
			
			Process process = new Process {
				StartInfo = new ProcessStartInfo {
					FileName = fileExecutablePath,
					Arguments = arguments,
					UseShellExecute = false,
					CreateNoWindow = true,
				},
			};

			// The exit handler is attached before Start, so an exit right after launch still
			// reaches GameExited.
			_runningProcess = process;
			SetUpHandlersOnProcess (process);
			_runningProcess.Start ();
			// After the game's message loop goes idle, the panel's children are enumerated on the
			// UI thread, and WindowEnum keeps the first one as the game window.
			_runningProcess.WaitForInputIdle ();
			MainForm.SafeBeginInvoke (() => {
				NativeHelpers.EnumChildWindows (_hostPanelHandle, WindowEnum, IntPtr.Zero);
			});
			
			return true;
		}

		bool RunWithLowIntegrity(string fileExecutablePath, string arguments)
		{
			// The window is not parented at launch ("delayed"); it is found by its UnityWndClass
			// class and reparented below.
			arguments += " -parentHWND delayed -runWithLowIntegritylevel";
			_runningProcess = LowIntegrityHelper.CreateLowIntegrityProcess(string.Format ("{0} {1}", fileExecutablePath, arguments));
			SetUpHandlersOnProcess (_runningProcess);
			_runningProcess.WaitForInputIdle ();
			IntPtr handle = NativeHelpers.GetWindowHandleOfProcess(_runningProcess.Id, "UnityWndClass");

			if (_hostPanelHandle == IntPtr.Zero) {
				//this game got closed before being able to actually run, exit.
				return false;
			}

			// Gives the game window child style, moves it into the panel, shows it and sizes it to
			// fill the panel. From here on, _hostPanelHandle names the game window.
			NativeHelpers.SetWindowLong (handle, NativeHelpers.GWL_STYLE, NativeHelpers.WS_CHILD);
			NativeHelpers.SetParent (handle, _hostPanelHandle);
			NativeHelpers.ShowWindow (handle, SW_SHOW);
			NativeHelpers.MoveWindow (handle, 0, 0, HostPanel.Width, HostPanel.Height, true);
			_hostPanelHandle = handle;

			return true;
		}

		bool RunWithUserSandbox(string fileExecutablePath, string arguments)
		{
			throw new NotSupportedException("The user sandbox security model is not supported.");
		}

		void SetUpHandlersOnProcess(Process process)
		{
			process.EnableRaisingEvents = true;
			// Only the latest handler is stored; it calls GameExited with the process it was
			// attached to.
			_gameExitedEventHandler = (sender, e) => { GameExited (process); }; 
			process.Exited += _gameExitedEventHandler;
		}

		public override void Cleanup ()
		{
			lock (_processLock) {
				_hostPanelHandle = _originalPanelHandle;

				if (_runningProcess != null) {
					// Unsubscribing before the kill means the kill below raises no GameExited,
					// which would cause a second Cleanup and page load.
					_runningProcess.Exited -= _gameExitedEventHandler;
					_gameExitedEventHandler = null;
				}

				base.Cleanup ();
				
				if (_runningProcess != null) {
					try {
						Process process = _runningProcess;
						// Cleared before the kill so IsGameRunning reports false at once.
						_runningProcess = null;
						if (!process.HasExited) {
							process.CloseMainWindow ();
							KillProcess (process);
						}
					} catch (InvalidOperationException) { //game closed by user but not cleared yet (Close() hasn't finished)
					} catch (Exception e) {
						LoggingManager.Instance.LogException (e, true);
					}
				}
			}
		}

		protected void GameExited(Process process)
		{
			// Read before Cleanup runs.
			string gameID = RunningGameId;
			Cleanup ();
			try {
				// Exit code 0 returns to the home page; a nonzero or unreadable exit code shows
				// the crash page and logs a crash.
				if (process.ExitCode == 0) {
					MainForm.LoadHomePage();
				} else {
					MainForm.LoadPageCrashedPageOnMainBrowser (gameID);
					LoggingManager.Instance.LogNativeGameState ("unity_game_crashed", gameID);
				}
			} catch {
				MainForm.LoadPageCrashedPageOnMainBrowser (gameID);
				LoggingManager.Instance.LogNativeGameState ("unity_game_crashed", gameID);
			}
		}

		protected override void MainFormActivated (object sender, EventArgs e)
		{
			if (_runningProcess != null) {
				ActivateCampfireWindow ();
			}
		}

		protected override void MainFormDeactivate (object sender, EventArgs e)
		{
			if (_runningProcess != null) {
				DeactivateCampfireWindow ();
			}
		}

		void KillProcess(object threadContext)
		{
			Process process = (Process) threadContext;
			try {
				// Repeats Kill until HasExited is true; any exception is logged and ends the loop.
				while (!process.HasExited) {
					process.Kill ();
				}
			} catch (Exception e) {
				LoggingManager.Instance.LogException (e, true);
			}
		}

		/// <summary>
		/// EnumChildWindows callback: returning 0 stops the enumeration, so only the first child
		/// window is stored, and nothing at all once the process is cleared.
		/// </summary>
		int WindowEnum(IntPtr hWnd, IntPtr lParam) 
		{
			lock (_processLock) {
				if (_runningProcess == null) {
					return 0;
				}
				_hostPanelHandle = hWnd;
				ActivateCampfireWindow ();
				return 0;
			}
		}

		void ActivateCampfireWindow()
		{
			NativeHelpers.ActivateWindow (_hostPanelHandle);
		}

		void DeactivateCampfireWindow()
		{
			NativeHelpers.DeactivateWindow (_hostPanelHandle);
		}

		void HandleCampfirePanelResize (object sender, EventArgs e)
		{
			if (_runningProcess != null) {
				ResizeCampfirePanel ();
			}
		}

		public void ResizeCampfirePanel()
		{
			// Leaves the chat panel's width on the left: a 1280×720 panel with a 300-wide chat
			// puts the game at x=300 with size 980×720.
			NativeHelpers.MoveWindow (_hostPanelHandle, MainForm.CurrentChatPanelWidth, 0, HostPanel.Width - MainForm.CurrentChatPanelWidth, HostPanel.Height, true);
			ActivateCampfireWindow ();
		}

		protected override bool NeedToRedownload(string gameDirectory, string versionNumber)
		{
			if (base.NeedToRedownload (gameDirectory, versionNumber)) {
				return true;
			}

			// Exactly one .fbunity file is required; a null file list also compares unequal to 1
			// and forces a redownload.
			if (FileHelper.GetChildFiles (gameDirectory)?.Where (file => FileHelper.GetFileExtension (file) == GetExecutableExtension ()).Count () != 1) {
				return true;
			}

			string[] objects = FileHelper.GetChildDirectories (gameDirectory);
			// Redownload when there are no subdirectories, none ends in "Data", or the list is
			// null, since the null-conditional then yields null, which equals null.
			if (objects != null && objects.Length == 0 || objects?.FirstOrDefault(directory => FileHelper.GetFileNameWithoutExtension(directory).EndsWith("Data")) == null) {
				return true;
			}
			return false;
		}

		public override string GetExecutableExtension ()
		{
			// The extension HandleGameDownloadCompleted gives the unzipped executable.
			return ".fbunity";
		}

		protected override string GetDownloadFileExtension ()
		{
			return ".zip";
		}

		public override string GetFileExecutablePath (string gameId, string version)
		{
			// Example: id "123" gives 123.fbunity inside the version folder.
			return Path.Combine (GetGameDirectoryVersionPath (gameId, version), string.Format ("{0}{1}", gameId, GetExecutableExtension()));
		}
	}
}
