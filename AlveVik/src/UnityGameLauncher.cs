using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using LowIntegrity;

namespace AlveVik
{
    partial class UnityGameLauncher : IGameLauncher
    {
        public static CampfireStandaloneSecurityModel SecurityModel = CampfireStandaloneSecurityModel.None;

        #region Events

        // Occurs once the game window has drawn the first frame and is ready to be shown. It is safe to call
        // SetWindowSize (via the ResizePanel event) and SetParent (via waiting for the game's WaitForInputIdle
        // method to return 
        public event EventHandler ResizePanel;

        public event EventHandler<GameExitedEventArgs> GameExited;

        public event EventHandler<HwndChangedEventArgs> HwndChanged;

        public event EventHandler<GameProcessCreatedEventArgs> GameProcessCreated;

        #endregion Events

        #region Constructor

        #endregion Constructor

        #region IGameLauncher members

        public bool InitializeGame(MainForm mainForm, IntPtr gamePanelHandle,
            string fileExecutablePath, string arguments)
        {
            switch (SecurityModel)
            {
                case CampfireStandaloneSecurityModel.None:
                    return RunWithNoSecurity(mainForm, gamePanelHandle, fileExecutablePath, arguments);

                case CampfireStandaloneSecurityModel.LowIntegrity:
                    return RunWithLowIntegrity(mainForm, gamePanelHandle, fileExecutablePath, arguments);

                case CampfireStandaloneSecurityModel.UserSandbox:
                    return RunWithUserSandbox(mainForm, gamePanelHandle, fileExecutablePath, arguments);

                default:
                    throw new Exception(string.Format("Trying to run Unity game with invalid security model: {0}", SecurityModel));
            }             
        }

        #endregion IGameLauncher members

        #region Unity-specific

        /// <summary>
        /// Versions of unity prior to this version (5.5.0 alpha) set the gwl_userdata for the new
        /// process to be the entire filepath of the game executable. This makes it difficult to tell that
        /// a new window has been created, since the GWL_USERDATA does not change immediately upon creation
        /// of the window. 
        /// <remarks>"5.5.0.15107576" is Unity 5.5.0f3. This needs to be updated for future versions of Unity.
        /// </remarks>
        /// </summary>
        static readonly Version UnityGwlUserdataVersion = new Version("5.5.0.15107576");

        private bool RunWithNoSecurity(Control mainForm, IntPtr gamePanelHandle,
            string fileExecutablePath, string arguments)
        {
            arguments += string.Format(" -parentHWND {0}", gamePanelHandle.ToInt32());

            var unityGame = new Process
            {
                StartInfo =
                {
                    FileName = fileExecutablePath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };

            var eventArgs = new GameProcessCreatedEventArgs(unityGame);
            GameProcessCreated?.Invoke(this, eventArgs);
            unityGame.Exited += (sender, e) => GameExited?.Invoke(sender, new GameExitedEventArgs(unityGame));
            unityGame.Start();
            var unityVersion = FileHelper.GetFileVersion(fileExecutablePath);
            unityGame.WaitForInputIdle();   
                                    
            mainForm.SafeBeginInvoke(() =>
            {
                NativeHelpers.EnumChildWindows(gamePanelHandle, WindowEnum, IntPtr.Zero);

                if (unityVersion != null && unityVersion.CompareTo(UnityGwlUserdataVersion) >= 0)
                {
                    for (var i = 0; i < 30; i++)
                    {
                        // GWL_USERDATA reads 1 when it it safe to resize.
                        var userdata = NativeHelpers.GetWindowLong(gamePanelHandle, NativeHelpers.GWL.USERDATA);
                        if ((userdata & 0x00000001) == 0x00000001)
                        {
                            break;
                        }
                        Thread.Sleep(100);
                    }
                    ResizePanel?.Invoke(this, EventArgs.Empty);
                }
            });
            
            return true;
        }

        private bool RunWithLowIntegrity(MainForm mainForm, IntPtr gamePanelHandle,
            string fileExecutablePath, string arguments)
        {
            // Append arguments for creating the game with low integrity level support.
            arguments += " -parentHWND delayed -runWithLowIntegritylevel";
            var unityGame = LowIntegrityHelper.CreateLowIntegrityProcess(string.Format("{0} {1}", fileExecutablePath,
                arguments));

            var eventArgs = new GameProcessCreatedEventArgs(unityGame);
            GameProcessCreated?.Invoke(this, eventArgs);
            unityGame.EnableRaisingEvents = true;
            unityGame.Exited += (sender, e) => GameExited?.Invoke(sender, new GameExitedEventArgs(unityGame));

            unityGame.WaitForInputIdle();
            // Hack for Unity-specific behavior: find their window.
            var windowHandle = NativeHelpers.GetWindowHandleOfProcess(unityGame.Id, "UnityWndClass");
            if (windowHandle == IntPtr.Zero)
            {
                return false;
            }
            NativeHelpers.SetWindowLong(windowHandle, NativeHelpers.GWL.STYLE, (int)NativeHelpers.WindowStyles.WS_CHILD);
            NativeHelpers.SetParent(windowHandle, gamePanelHandle);
            NativeHelpers.ShowWindow(windowHandle, (uint)NativeHelpers.SW.SHOW);
            ResizePanel?.Invoke(this, EventArgs.Empty);
            
            HwndChanged?.Invoke(this, new HwndChangedEventArgs(windowHandle));
            return true;
        }

        public static void SetSecurityModel(string model)
        {
            switch (model)
            {
                case "low_integrity":
                    SecurityModel = CampfireStandaloneSecurityModel.LowIntegrity;
                    break;

                case "user_sandbox":
                    SecurityModel = CampfireStandaloneSecurityModel.UserSandbox;
                    break;

                default:
                    SecurityModel = CampfireStandaloneSecurityModel.None;
                    break;
            }
        }

        #endregion Unity-specific

        #region Delegates

        int WindowEnum(IntPtr hWnd, IntPtr lParam)
        {
            var args = new HwndChangedEventArgs(hWnd);
            HwndChanged?.Invoke(this, args);
            return 0;
        }

        #endregion Delegates

    }    
}
