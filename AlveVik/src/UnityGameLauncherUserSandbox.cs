/*
 * The user-sandbox security model of UnityGameLauncher: the game runs as the same user with a
 * restricted token (UserSandboxHelper), creates its own top-level window ("-parentHWND delayed"),
 * and that window is then made a child of the game panel, as for the low-integrity model.
 */
using System;
using System.Threading;
using LowIntegrity;

namespace AlveVik
{
    partial class UnityGameLauncher
    {
        // How long to look for the game's window after the process is idle, in 100 ms steps.
        const int FindSandboxedWindowTries = 100;

        private bool RunWithUserSandbox(MainForm mainForm, IntPtr gamePanelHandle,
            string fileExecutablePath, string arguments)
        {
            arguments += " -parentHWND delayed";
            var unityGame = UserSandboxHelper.CreateUserSandboxProcess(string.Format("\"{0}\" {1}", fileExecutablePath,
                arguments));

            var eventArgs = new GameProcessCreatedEventArgs(unityGame);
            GameProcessCreated?.Invoke(this, eventArgs);
            unityGame.EnableRaisingEvents = true;
            unityGame.Exited += (sender, e) => GameExited?.Invoke(sender, new GameExitedEventArgs(unityGame));

            unityGame.WaitForInputIdle();

            // The window may appear a little after the process goes idle.
            var windowHandle = IntPtr.Zero;
            for (var i = 0; i < FindSandboxedWindowTries && !unityGame.HasExited; i++)
            {
                windowHandle = NativeHelpers.GetWindowHandleOfProcess(unityGame.Id, "UnityWndClass");
                if (windowHandle != IntPtr.Zero)
                {
                    break;
                }
                Thread.Sleep(100);
            }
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
    }
}
