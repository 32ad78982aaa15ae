/*
 * Starts the app: registers crash logging, optionally waits after a Windows-startup launch, checks
 * on a separate thread whether the server blocks this version, and then hands over to a
 * single-instance guard. The first copy runs OnInstanceNotRunning, which may install an update
 * and stop, or else sets up logging, CEF and the main form and blocks in the message loop. A later
 * copy runs OnInstanceAlreadyRunning, which only forwards its launch link. The version check runs
 * alongside all of this and can end the process at any point.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using System.Net.Http;
using System.Collections.Generic;
using Newtonsoft.Json;
using System.IO;
using System.Reflection;
using CefSharp;
using AlveVik.Arcade.AutoUpdate;

namespace AlveVik
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            // Registered before anything else so that exceptions from every later step reach
            // HandleUnhandledException.
            AppDomain.CurrentDomain.UnhandledException +=
                HandleUnhandledException;

            // With ThrowException, exceptions on the UI thread skip the Windows Forms error dialog
            // and propagate to the AppDomain handler above.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.ThrowException);

            ArgumentHelper.Initialize(Environment.GetCommandLineArgs());

            if (ArgumentHelper.IsWindowsStartup())
            {
                // a wait is needed to prevent a race condition where the app
                // is sometimes hung trying (but not being able to find) the
                // main form
                Thread.Sleep(60000);
            }

            // A new Thread is a foreground thread by default, so the process stays alive until the
            // check returns even after Main has finished, for example after a failed CEF setup. A
            // check that fails (offline, an error or an answer without its keys) is only logged.
            Thread thread = new Thread(() =>
            {
                try
                {
                    CheckOutdatedVersion();
                }
                catch (Exception e)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(e, true, false);
                }
            });
            thread.Start();

            SingleInstanceProgramHelper.RunSingleInstanceProgram(
                "9C608D11-0555-48E4-837E-F9EABA302C8D",
                OnInstanceNotRunning,
                OnInstanceAlreadyRunning);
        }

        private static void CheckOutdatedVersion()
        {
            using (WebRequest webRequest = new WebRequest(RequestBuilder.UserAgent))
            {
                string response = webRequest.DownloadStringWithRetries(RequestHelper.GetCheckBlockedVersionUrl());
                var versionControl = JsonConvert.DeserializeObject<Dictionary<string, string>>(response);


                // A null blocked_message means this version is allowed; any other value is shown
                // with blocked_caption as the title, and then the whole process exits with code 1,
                // even if the main window is already open.
                if (versionControl["blocked_message"] != null) 
                {
                    MessageBox.Show(versionControl["blocked_message"], versionControl["blocked_caption"], MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Environment.Exit(1);
                }
            }
        }

        private static void OnInstanceNotRunning()
        {
            // Launches made by Windows startup skip the update step; for any other launch a true
            // result means an update was installed and a relaunch takes over, so this copy stops
            // here.
            if (SchemeHelper.GetSchemeType(ArgumentHelper.GetLaunchScheme()) !=
                SchemeHelper.SchemeType.WindowsStartup)
            {
                // attempt to update and relaunch, if we have a new update
                if (UpdateManager.InstallLatestUpdateDownloadedIfNewer())
                {
                    return;
                }
            }

            RequestHelper.InitializeDeviceInformation();

            EventHistory.OpenedAppLog = SingletonBase<LoggingManager>.Instance.LogAppOpened(true);

            if (EnvironmentHelper.IsDebug)
            {
                SingletonBase<GKManager>.Instance.AddDebugGKs();
            }

            try
            {
                InitializeCefSettings();
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e, true, false);

                // Without CEF the browser cannot run, so the window is never created and the
                // exception is only logged.
                return;
            }

            // Both visual-style calls must come before any window or control is created, which is
            // why they precede new MainForm(); SetCompatibleTextRenderingDefault throws once a
            // window exists.
            Application.EnableVisualStyles();

            // See here https://docs.microsoft.com/en-us/dotnet/framework/winforms/whats-new-in-visual-studio-2005?redirectedfrom=MSDN#visual-styles
            Application.SetCompatibleTextRenderingDefault(false);

            SingletonBase<PerformanceManager>.Instance.Initialize();
            SingletonBase<WindowFocusObserver>.Instance.Initialize();

            // We create the main form here to prevent any threads from trying to
            // use it before it's initialized.
            var mainForm = new MainForm();
            mainForm.TopLevel = true;

            // NotificationManager depends on 'mainForm' being created
            SingletonBase<NotificationManager>.Instance.StartService();

            // Blocks until the main form closes; Main returns only after that.
            Application.Run(mainForm);
        }

        private static void OnInstanceAlreadyRunning()
        {
            Uri schemeFromLaunch = ArgumentHelper.GetLaunchScheme();
            // A launch without a link still forwards the base scheme to the running copy.
            if (schemeFromLaunch == null)
            {
                schemeFromLaunch = new Uri("melvalix://");
            }

            if (SchemeHelper.GetSchemeType(schemeFromLaunch) ==
                SchemeHelper.SchemeType.WindowsStartup)
            {
                // A second copy started by Windows startup exits quietly without notifying the
                // running copy.
                return;
            }

            NativeHelpers.BroadcastArcadeScheme(schemeFromLaunch);
        }

        private static void InitializeCefSettings()
        {
            Cef.EnableHighDPISupport();

            // Prevent potential security issue described here:
            // https://github.com/cefsharp/CefSharp/releases/tag/v57.0.4
            CefSharpSettings.WcfEnabled = false;

            var settings = new CefSettings();

            var entryAssemblyLocation = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
            // GetDirectoryName returns null for a root path; then CEF keeps its default cache
            // location and the debug logging below is skipped.
            if (entryAssemblyLocation != null)
            {
                settings.CachePath = Path.Combine(entryAssemblyLocation, "cache");
            }

            // https://github.com/cefsharp/CefSharp/wiki/General-Usage#user-agent

            settings.UserAgent = RequestBuilder.UserAgent;
            // The process's own command line is not passed to CEF, so only the switches added
            // below apply.
            settings.CommandLineArgsDisabled = true;

            // Disable CEF logs
            settings.LogSeverity = LogSeverity.Disable;

            // We log everything on CEF in debug
            if (EnvironmentHelper.IsDebug && entryAssemblyLocation != null)
            {
                settings.LogSeverity = LogSeverity.Verbose;
                settings.LogFile = Path.Combine(entryAssemblyLocation, "debug.log");
            }

            // Take a look on this chroimium switches:
            // https://developer.chrome.com/apps/command_line
            settings.CefCommandLineArgs.Add("persist_session_cookies", "1");
            settings.CefCommandLineArgs.Add("debug-plugin-loading", "1");
            settings.CefCommandLineArgs.Add("allow-outdated-plugins", "1");
            settings.CefCommandLineArgs.Add("always-authorize-plugins", "1");

            // Resolution divided by the by windows display scaling
            // 1080 / (120/100) = 900 
            settings.CefCommandLineArgs.Add("force-device-scale-factor", "1");

            // Needed to allow CEF to find our browser subprocess logic
            settings.BrowserSubprocessPath = "ValraRo Browser.exe";

            try
            {
                // If the plugin check throws, the error is logged and CEF starts without the flash
                // path and version switches.
                if (FenixFinder.CheckIfFenixIsPackaged(true))
                {
                    settings.CefCommandLineArgs.Add("ppapi-flash-path", FenixFinder.FenixPath);
                    settings.CefCommandLineArgs.Add(
                        "ppapi-flash-version",
                        FenixFinder.FenixVersion.ToString());
                }
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e, true, false);
            }

            // Initialize Cef with the provided settings
            Cef.Initialize(settings);

            // Scan the Flash folder and load any plugins found
            Cef.RefreshWebPlugins();

            // Together with persist_session_cookies, the true argument keeps session cookies in
            // the cookies folder next to the executable across runs.
            Cef.GetGlobalCookieManager().SetStoragePath(Path.Combine(entryAssemblyLocation, "cookies"), true, null);
        }

        public static void HandleUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception exceptionObject = (Exception)e.ExceptionObject;
            try
            {
                // The empty catch keeps a failing logger from raising a second exception inside
                // the handler.
                SingletonBase<LoggingManager>.Instance.LogException(exceptionObject, false, true);
            }
            catch
            {
            }
        }
    }
}
