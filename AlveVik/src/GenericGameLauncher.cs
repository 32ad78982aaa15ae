/*
 * Starts a game executable as a child process, waits for a window owned by it or by one of its
 * direct child processes, and embeds that window into a host panel. Subscribers get
 * GameProcessCreated before the process starts, HwndChanged with the handle found, ResizePanel
 * once the window has been re-parented, and GameExited when the process ends. The window search
 * polls until a handle appears, the process exits or the try limit runs out.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Threading;

namespace AlveVik
{
    /// <summary>
    /// Launcher for games that are not launched through the Unity-specific path; it needs no setup
    /// before InitializeGame.
    /// </summary>
    class GenericGameLauncher : IGameLauncher
    {
        // We want to limit the amount of time that it takes to find the game window handle.
        const int FindGameWindowHandleTimeout = 1000;

        public event System.EventHandler<GameExitedEventArgs> GameExited;
        public event System.EventHandler<HwndChangedEventArgs> HwndChanged;
        /// <summary>
        /// Raised before Start, so handlers can still read or change StartInfo.
        /// </summary>
        public event System.EventHandler<GameProcessCreatedEventArgs> GameProcessCreated;
        public event System.EventHandler ResizePanel;

        bool IGameLauncher.InitializeGame(MainForm mainForm, System.IntPtr gamePanelHandle,
            string fileExecutablePath, string arguments)
        {
            // GetDirectoryName returns null for a root path or null input, in which case no
            // process is created and false is returned.
            var processWorkingDirectory = Path.GetDirectoryName(fileExecutablePath);
            if (processWorkingDirectory == null)
            {
                return false;
            }
            
            // UseShellExecute must be false for the EnvironmentVariables change below to reach the
            // child; "-game " always precedes the caller's arguments.
            var dotNetGame = new Process
            {
                StartInfo =
                {
                    FileName = fileExecutablePath,
                    WorkingDirectory = processWorkingDirectory,
                    Arguments = "-game " + arguments,
                    UseShellExecute = false
                }
            };

            var eventArgs = new GameProcessCreatedEventArgs(dotNetGame);
            GameProcessCreated?.Invoke(this, eventArgs);
            // PATH is searched in order, so putting the launcher's directory first makes it take
            // precedence for the game process.
            dotNetGame.StartInfo.EnvironmentVariables["PATH"] = FileHelper.ExecutableDirectory + ";" +
                dotNetGame.StartInfo.EnvironmentVariables["PATH"];
            // Without EnableRaisingEvents the Exited event below would never fire.
            dotNetGame.EnableRaisingEvents = true;
            dotNetGame.Exited += (sender, e) => GameExited?.Invoke(sender, new GameExitedEventArgs(dotNetGame));
            dotNetGame.Start();

            // Blocks the caller until a handle is found; the result is IntPtr.Zero if the game
            // exited or the try limit ran out, and HwndChanged is raised with it either way.
            var gameWindowHandle = FindGameWindowHandle(dotNetGame);
            HwndChanged?.Invoke(this, new HwndChangedEventArgs(gameWindowHandle));
            // The window stays hidden while its style and parent change and is shown again once it
            // sits inside the panel.
            NativeHelpers.ShowWindow(gameWindowHandle, (uint)NativeHelpers.SW.HIDE);
            // Remove title bar
            NativeHelpers.SetWindowLong(gameWindowHandle, NativeHelpers.GWL.STYLE, (int)NativeHelpers.WindowStyles.WS_CHILD);
            // This makes the game a child of the client, destroying it when the client is closed
            NativeHelpers.SetParent(gameWindowHandle, gamePanelHandle);
            NativeHelpers.ShowWindow(gameWindowHandle, (uint)NativeHelpers.SW.SHOW);
            // Raised last, so the panel resizes a window that is already its child.
            ResizePanel?.Invoke(this, System.EventArgs.Empty);
            return true;

        }

        /// <summary>
        /// Finds the game window's hWnd.
        /// </summary>
        /// <remarks> Some games span many processes. This checks the state of a hierarchy of processes
        /// to find the one that has a window hWnd. This link might help for future updates
        /// http://www.codeproject.com/Articles/32838/Using-the-NET-2-0-System-Diagnostics-Process-Cla</remarks>
        static System.IntPtr FindGameWindowHandle(Process process)
        {
            // The limit counts tries, not milliseconds: with the 10 ms sleep per try, the search
            // runs at least about 10 seconds before giving up.
            for (int tries = 0; tries < FindGameWindowHandleTimeout; tries++)
            {
                if (process.HasExited)
                {
                    return System.IntPtr.Zero;
                }

                if (process.MainWindowHandle != System.IntPtr.Zero)
                {
                    return process.MainWindowHandle;
                }

                // WMI finds only direct children of the launched process, not deeper descendants.
                using (var searcher = new ManagementObjectSearcher(
                    string.Format("Select * From Win32_Process Where ParentProcessID={0}", process.Id)))
                using (var children = searcher.Get())
                {
                    foreach (var item in children)
                    {
                        System.IntPtr hWnd;
                        try
                        {
                            // GetProcessById throws ArgumentException when no process with that id
                            // is running.
                            hWnd = Process.GetProcessById(System.Convert.ToInt32(item["ProcessID"])).MainWindowHandle;
                        }
                        catch (System.ArgumentException)
                        {
                            // The child exited after the query.
                            continue;
                        }
                        if (hWnd != System.IntPtr.Zero)
                        {
                            return hWnd;
                        }
                    }
                }

                Thread.Sleep(10);
                // Refresh drops cached process data, so HasExited and MainWindowHandle are read
                // again on the next try.
                process.Refresh();
            }

            return System.IntPtr.Zero;
        }
    }
}
