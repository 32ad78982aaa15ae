/*
 * Starts and stops an external livestream helper process. Shared static state holds the process, a
 * watchdog thread and a navigation handler registered on MainView, which therefore must be set
 * before StartLGSProc. Any browser navigation, a crash detected by the watchdog, or an explicit
 * call ends up in CloseLGSProc. That method notifies the page, tears down the watchdog and
 * handler, signals the helper through a stop file, waits, and then kills the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CefSharp;

namespace AlveVik
{
    class LGSProcHelper
    {
        public static MainView MainView;
        public static IJavascriptCallback StreamCloseCallback;

        private static string lgsProcAppId;
        private static Process lgsProc;
        private static Thread lgsProcCheckStatusThread;
        private static EventHandler<AddressChangedEventArgs> navigationEventHandler;

        // Returns false if the DLL doesn't exist or if calling it fails for any reason.
        [DllImport("OutputDuplicationChecker.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        static extern bool canDuplicateOutput();

        /// <summary>
        /// Any exception from the native call, such as a missing DLL, is reported as false.
        /// </summary>
        public static bool CanDuplicateOutput()
        {
            try
            {
                return canDuplicateOutput();
            }
            catch // Fails if the DLL isn't present or can't be called
            {
                return false;
            }
        }

        /// <summary>
        /// Passes the quoted stream address and this process's id as arguments. Any previous
        /// watchdog is aborted and the previous Process object disposed. The result is true only if
        /// the helper is still running when this method checks.
        /// </summary>
        public static bool StartLGSProc(string streamUrl, string appId)
        {
            lgsProcAppId = appId;

            lgsProcCheckStatusThread?.Abort();
            Process startedprocess = System.Diagnostics.Process.Start(new ProcessStartInfo()
            {
                Arguments = string.Format("{0} {1}", QuoteArgument(streamUrl), Process.GetCurrentProcess().Id),
                CreateNoWindow = true,
                FileName = Path.Combine(FileHelper.ExecutableDirectory, "GameroomLivestreamHelper.exe"),
                UseShellExecute = false,
                WorkingDirectory = FileHelper.ExecutableDirectory
            });

            if (startedprocess == null)
            {
                return false;
            }

            lgsProc?.Dispose();
            lgsProc = startedprocess;

            navigationEventHandler = MainView.AddBrowserNavigationHandler(CloseLGSProc, true);

            lgsProcCheckStatusThread = new Thread(CheckLGSProcStatus);
            lgsProcCheckStatusThread.Start();

            return !lgsProc.HasExited;
        }

        /// <summary>
        /// Escapes inner quotes and wraps the value in quotes: ab"c becomes "ab\"c". Null or empty
        /// values are returned unchanged.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Polls once a second and swallows errors, for example while lgsProc is null. On exit it
        /// logs a crash with both log files, calls CloseLGSProc and ends the loop.
        /// </summary>
        private static void CheckLGSProcStatus()
        {
            while (true)
            {
                try
                {
                    if (lgsProc.HasExited)
                    {
                        string sdkLogContents = FileHelper.FileReadAllText(Path.Combine(FileHelper.ExecutableDirectory, "FBCaptureSDK.txt"));
                        string fbwrapperLogContents = FileHelper.FileReadAllText(Path.Combine(FileHelper.ExecutableDirectory, "FBCaptureWrapper.txt"));

                        LoggingManager.Instance.LogLivestreamState(
                        lgsProcAppId,
                        "crashed",
                        String.Format("SDK:\n{0}\nWrapper:\n{1}", sdkLogContents, fbwrapperLogContents));

                        CloseLGSProc(null, null);
                        break;
                    }
                }
                catch { }

                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// The page callback and the handler removal happen even when no process exists. The abort
        /// is skipped when this runs on the watchdog thread itself, so the watchdog is not aborted
        /// from inside its own loop. The three-second sleep blocks the caller, and if Kill throws,
        /// lgsProc stays set.
        /// </summary>
        public static void CloseLGSProc(object sender, AddressChangedEventArgs e)
        {
            JSBridgeManager.ExecuteCallbackIfValid(StreamCloseCallback);
            MainView?.RemoveBrowserNavigationHandler(navigationEventHandler);

            if (Thread.CurrentThread != lgsProcCheckStatusThread)
            {
                lgsProcCheckStatusThread?.Abort();
            }
            lgsProcCheckStatusThread = null;

            if (lgsProc == null)
            {
                return;
            }

            // We use this to tell the livestream helper exe to quit nicely
            TouchStopFile();
            Thread.Sleep(3000);

            // Kill forcibly, if it didn't quit nicely yet
            try
            {
                while (!lgsProc.HasExited)
                {
                    lgsProc.Kill();
                }
                lgsProc.Dispose();
                lgsProc = null;
            }
            catch { }
        }

        /// <summary>
        /// An existing file gets a new write time and a missing one is created; errors are
        /// swallowed, so the forced kill in CloseLGSProc is the fallback.
        /// </summary>
        private static void TouchStopFile()
        {
            // We need the helper to exit nicely so we use this as a signal
            // The file is checked periodically by the native wrapper, it exits safely if the file modified date changes
            try
            {
                string stopfile = Path.Combine(FileHelper.ExecutableDirectory, "stream_stop");
                if (FileHelper.FileExists(stopfile))
                {
                    File.SetLastWriteTimeUtc(stopfile, DateTime.UtcNow);
                }
                else
                {
                    FileHelper.CreateFile(stopfile);
                }
            }
            catch { }
        }
    }
}
