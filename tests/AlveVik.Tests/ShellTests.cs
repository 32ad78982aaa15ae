using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // The shell: blocked version, launch links, tray and window, hotkey, debug console, network loss,
    // promo modal, protocol registration, app events.
    [Collection("program")]
    public class ShellTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        // A launch link or game id as the second copy sends it: one message a character, then 94.
        static void SendChars(ProgramRun run, int message, string text)
        {
            foreach (char c in text) run.Driver.SendMessage(message, c);
            run.Driver.SendMessage(message, 94);
        }

        static object FormField(ProgramRun run, string name)
        {
            run.Domain.SetData("field", name);
            run.Do(() => AppDomain.CurrentDomain.SetData("value", typeof(MainForm).GetField((string)AppDomain.CurrentDomain.GetData("field"), BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver.Current.Form)));
            return run.Domain.GetData("value");
        }

        static void WaitForStart(ProgramRun run) => Driver.Until(() => run.Driver.Address != null, "the start URL");

        // J2: the server blocks this version; the program shows its message and exits with code 1.
        [Fact]
        public void BlockedVersionShowsTheMessageAndExitsWithCode1()
        {
            using (var server = new LocalServer("--blocked", "This version is blocked"))
            {
                var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Output, "AlveVik.exe") + "\"") { UseShellExecute = false };
                start.EnvironmentVariables["ALVEVIK_SERVER_URL"] = server.Url;
                using (var program = Process.Start(start))
                {
                    // The user presses Return on the message box (again, should the key land before
                    // the box has the focus).
                    for (int i = 0; i < 15 && !program.WaitForExit(2000); i++)
                    {
                        string window = Xdotool("search --name \"Version 1\"").Split('\n')[0];
                        if (window.Length == 0) continue;
                        Xdotool("windowfocus " + window);
                        Xdotool("key Return");
                    }
                    bool exited = program.HasExited;
                    if (!exited) program.Kill();
                    Assert.True(exited);
                    Assert.Equal(1, program.ExitCode);
                }
            }
        }

        static string Xdotool(string arguments)
        {
            using (var p = Process.Start(new ProcessStartInfo("timeout", "20 xdotool " + arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return output.Trim();
            }
        }

        // J3: links and game ids sent by a second copy, and the notification-tray message.
        [Fact]
        public void LaunchLinksReachTheRunningCopy()
        {
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                WaitForStart(run);
                SendChars(run, NativeHelpers.WM_ARCADESCHEME, "melvalix://gameid/123?fbsource=abc&canvas_params=" + Uri.EscapeDataString("{\"k\":\"v\"}"));
                Assert.Equal("https://apps.facebook.com/123/?fbsource=abc&k=v", run.Driver.Address);

                SendChars(run, NativeHelpers.WM_LOADGAME, "456%shortcut");
                Assert.Equal("https://apps.facebook.com/456/", run.Driver.Address);

                run.OnUi(() => Driver.Current.Form.Close());
                Assert.False(run.Driver.Form.Visible);
                SendChars(run, NativeHelpers.WM_ARCADESCHEME, "melvalix://other");
                Assert.True(run.Driver.Form.Visible);

                run.Driver.CallPage("provideOpenNotifTrayCallback", "function:tray");
                run.Driver.SendMessage(NativeHelpers.WM_NOTIFTRAY, 0);
                Assert.Single(run.Driver.CallsOf("tray"));
            }
        }

        // J3 launch_local to the window in the tray, then J5: the server allows it, the user
        // confirms, the window shows and the file runs as the game;
        // Alt+Enter (WM_HOTKEY) then takes the game to fullscreen (the window hides) and back.
        [Fact]
        public void LocalLaunchLinkRunsTheConfirmedFileAndAltEnterTogglesFullscreen()
        {
            string game = Path.Combine(Path.GetTempPath(), "alvevik-game-" + Guid.NewGuid().ToString("N"), "game.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(game));
            File.WriteAllText(game, "#!/bin/sh\necho $$ > \"$0.pid\"\necho \"$@\" > \"$0.args\"\nexec sleep 60\n");
            Process.Start("chmod", "+x " + game).WaitForExit();
            try
            {
                using (var server = new LocalServer("--local-launch"))
                using (var run = new ProgramRun(server))
                {
                    WaitForStart(run);
                    run.OnUi(() => Driver.Current.Form.Close());
                    SendChars(run, NativeHelpers.WM_ARCADESCHEME, "melvalix://launch_local/" + game);
                    server.WaitFor("/can_user_use_local_launch");
                    run.Do(() =>
                    {
                        Form dialog = null;
                        Driver.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Confirm File Launch")) != null, "the confirmation");
                        dialog.BeginInvoke(new Action(() => All(dialog).OfType<Button>().Single(b => b.Text.Replace("&", "") == "Yes").PerformClick()));
                    });
                    Driver.Until(() => File.Exists(game + ".args"), "the game");
                    Assert.StartsWith("/pn ", File.ReadAllText(game + ".args"));

                    SendHotKey(run, 1, 13);
                    Driver.Until(() => !run.Driver.Form.Visible, "fullscreen");
                    SendHotKey(run, 1, 13);
                    Driver.Until(() => run.Driver.Form.Visible, "fullscreen left");
                }
            }
            finally
            {
                if (File.Exists(game + ".pid")) try { Process.GetProcessById(int.Parse(File.ReadAllText(game + ".pid").Trim())).Kill(); } catch (ArgumentException) { }
                Directory.Delete(Path.GetDirectoryName(game), true);
            }
        }

        static void SendHotKey(ProgramRun run, int modifier, int key)
        {
            run.Domain.SetData("lParam", (IntPtr)((key << 16) | modifier));
            run.OnUi(() =>
            {
                MainForm form = Driver.Current.Form;
                // The user's part: the game's window has the focus (the user32 stand-in's foreground window).
                object view = typeof(MainForm).GetField("mainView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                object engine = ((MainView)view).GameEngine.Value;
                NativeHelpers.SetForegroundWindow((IntPtr)typeof(GameEngineManager).GetField("HostPanelHandle", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine));
                Message m = Message.Create(form.Handle, NativeHelpers.WM_HOTKEY, (IntPtr)1, (IntPtr)AppDomain.CurrentDomain.GetData("lParam"));
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { m });
            });
        }

        // J4: close box hides and disposes the views, tray Open rebuilds them, tray Exit saves the
        // bounds and ends Main; the next run restores them. A Windows-startup launch starts hidden.
        [Fact]
        public void TrayAndWindowKeepTheirStateAcrossRuns()
        {
            using (var server = new LocalServer())
            {
                Thread main;
                using (var run = new ProgramRun(server))
                {
                    WaitForStart(run);
                    run.OnUi(() => Driver.Current.Form.Close());
                    Assert.False(run.Driver.Form.Visible);
                    Assert.Null(run.Driver.Address);
                    run.Driver.ClickTray("Open");
                    Assert.True(run.Driver.Form.Visible);
                    Assert.Contains("/gameroom", run.Driver.Address);
                    run.OnUi(() => Driver.Current.Form.Bounds = new System.Drawing.Rectangle(40, 50, 1100, 800));
                    main = (Thread)typeof(ProgramRun).GetField("main", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run);
                }
                Assert.False(main.IsAlive);

                using (var again = new ProgramRun(server))
                    Assert.Equal(new System.Drawing.Rectangle(40, 50, 1100, 800), again.Driver.Form.Bounds);

                using (var startup = new ProgramRun(server))
                {
                    WaitForStart(startup);
                    startup.Do(() =>
                    {
                        MainForm hidden = SecondLaunch("AlveVik.exe", "melvalix://windows_startup");
                        Assert.True(ArgumentHelper.IsWindowsStartup());
                        Assert.False(hidden.Visible);
                        Assert.Null(typeof(MainForm).GetField("mainView", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(hidden));
                        Driver.Current.OnUi(() => { hidden.Dispose(); return true; });
                    });
                }
            }
        }

        // A launch with these arguments in the running program's domain: Program.Main's
        // ArgumentHelper.Initialize, then its new MainForm and first display (on the UI thread).
        internal static MainForm SecondLaunch(params string[] arguments)
        {
            ArgumentHelper.Initialize(arguments);
            return Driver.Current.OnUi(() => { var form = new MainForm(); form.Show(); return form; });
        }

        // J6: the debug console (system-menu item 1) reads its commands and sends them on the
        // "Debugger" channel, also when opened again after q; a /debuglog launch adds the version
        // to the title.
        [Fact]
        public void DebugConsoleCommandsReachTheWindow()
        {
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                WaitForStart(run);
                run.Do(() =>
                {
                    var output = new StringWriter();
                    Console.SetOut(output);
                    Console.SetIn(new StringReader("load https://www.facebook.com/gameroom/debugged\nbd\nlg 321\ndevtools\nq\n"));
                    Driver.Current.SendMessage(NativeHelpers.WM_SYSCOMMAND, 1);
                    Driver.Until(() => Driver.Current.Address == "https://apps.facebook.com/321/", "lg");
                    Assert.Contains("Url: https://www.facebook.com/gameroom/debugged", output.ToString());
                    object console = typeof(MainForm).Assembly.GetType("AlveVik.DebugConsole").GetField("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                    var thread = (Thread)console.GetType().GetField("debugThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(console);
                    Driver.Until(() => !thread.IsAlive, "q");
                    Console.SetIn(new StringReader("lg 654\nq\n"));
                    Driver.Current.SendMessage(NativeHelpers.WM_SYSCOMMAND, 1);
                    Driver.Until(() => Driver.Current.Address == "https://apps.facebook.com/654/", "lg after reopening");

                    MainForm debug = SecondLaunch("AlveVik.exe", "/debuglog");
                    Assert.Equal("ValraRo " + typeof(MainForm).Assembly.GetName().Version, debug.Text);
                    Driver.Current.OnUi(() => { debug.Dispose(); return true; });
                });
            }
        }

        // J10: losing the network calls the page's callback, or loads loaderror.html when it gave
        // none; a power resume reloads home.
        [Fact]
        public void NetworkLossAndPowerResume()
        {
            using (var server = new LocalServer())
            {
                using (var run = new ProgramRun(server))
                {
                    WaitForStart(run);
                    // The program whitelists the error page beside Application.ExecutablePath, which
                    // in a ProgramRun is the test host's: the entry is made where the program is.
                    run.Do(() => SingletonBase<WhitelistedUrls>.Instance.WhitelistUrl(FileHelper.LoadErrorPage));
                    run.Do(() => Driver.Current.Form.NetworkAvailabilityChanged(false));
                    string errorPage = run.Driver.Address;
                    run.Driver.CallPage("provideConnectionErrorCallback", "function:connection");
                    run.Do(() => Driver.Current.Form.NetworkAvailabilityChanged(false));
                    run.Do(() => Driver.Current.Form.NetworkAvailabilityChanged(true));
                    Assert.Equal(new[] { "[true]", "[false]" }, run.Driver.CallsOf("connection"));

                    run.OnUi(() => Driver.Current.Form.LoadGame("55"));
                    run.OnUi(() => Driver.Current.Form.OnPowerChange(null, new PowerModeChangedEventArgs(PowerModes.Resume)));
                    Assert.Equal("https://www.facebook.com/gameroom?initialize=true", run.Driver.Address);
                    Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loaderror.html"), errorPage);
                }
            }
        }

        // J11: a Windows-startup launch with the gate on shows the promo modal; it refuses other
        // popups, and a game link in it opens in the main window.
        [Fact]
        public void PromoModalOnWindowsStartupOpensItsLinksInTheMainWindow()
        {
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                WaitForStart(run);
                run.Driver.CallPage("setGK", new Dictionary<string, object> { { "gameroom_promo_modal_windows_startup", true } });
                run.Do(() =>
                {
                    MainForm hidden = SecondLaunch("AlveVik.exe", "melvalix://windows_startup");
                    PromoModal modal = null;
                    Driver.Until(() => (modal = Application.OpenForms.OfType<PromoModal>().FirstOrDefault(m => m.Visible)) != null, "the promo modal");
                    var browser = Driver.Current.OnUi(() => All(modal).OfType<CefSharp.WinForms.ChromiumWebBrowser>().Single());
                    Assert.True(BridgeAgent.Popup(browser, "https://example.org/ad", CefSharp.WindowOpenDisposition.NewPopup, out _));
                    Driver.Current.OnUi(() => { browser.Load("https://apps.facebook.com/789/"); return true; });
                    Driver.Until(() => hidden.Visible, "the main window");
                    string address = Driver.Current.OnUi(() => All(hidden).OfType<CefSharp.WinForms.ChromiumWebBrowser>().First(b => b.JavascriptObjectRepository.IsBound("MelvaLixDesktop")).Address);
                    Assert.Equal("https://apps.facebook.com/789/", address);
                    Driver.Until(() => modal.IsDisposed, "the modal closing");
                    Driver.Current.OnUi(() => { hidden.Dispose(); return true; });
                });
            }
        }

        // J13 (the protocol key, in Mono's registry under ~/.mono/registry) and J14 (activate and
        // deactivate app events).
        [Fact]
        public void ProtocolRegisteredAndAppEventsPostedOnActivation()
        {
            // Windows always has HKCU\Software\Classes; a fresh Mono registry does not.
            Registry.CurrentUser.CreateSubKey(@"Software\Classes").Close();
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\melvalix", false);
            using (var server = new LocalServer())
            {
                using (var run = new ProgramRun(server))
                {
                    WaitForStart(run);
                    run.Driver.CallPage("setAccessToken", "token-1");
                    run.Driver.SendMessage(0x0006, 1);
                    server.WaitFor("/activities", r => ((string)r["body"]).Contains("fb_mobile_activate_app"));
                    run.Driver.SendMessage(0x0006, 0);
                    server.WaitFor("/activities", r => ((string)r["body"]).Contains("fb_mobile_deactivate_app"));
                }
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Classes\melvalix"))
                {
                    Assert.Equal("", key.GetValue("URL Protocol"));
                    Assert.Equal("\"" + Path.Combine(Output, "AlveVik.exe") + "\" %1", key.OpenSubKey(@"Shell\open\command").GetValue(null));
                }
            }
        }
    }
}
