using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using Microsoft.CSharp;
using Newtonsoft.Json.Linq;
using Xunit;
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // J7 update, J8 notifications, J9 logging, J12 feedback, J15 session, J16 translations and gates,
    // J29 game time. Values come out of the program's domain as environment variables.
    [Collection("program")]
    public class ServicesTests : IDisposable
    {
        static readonly string Exe = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Installer = Path.Combine(Exe, "server", "files", "AlveVikSetup.exe");
        readonly string bits = Path.Combine(Path.GetTempPath(), "alvevik-svc-" + Guid.NewGuid().ToString("N"));

        // The BITS stand-in's job file lives under XDG_DATA_HOME: one of its own per test.
        public ServicesTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", bits);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            try { Directory.Delete(bits, true); } catch (IOException) { }
        }

        static ProgramRun Start(LocalServer server)
        {
            var run = new ProgramRun(server);
            Driver.Until(() => run.Driver.Address != null, "the start URL");
            return run;
        }

        static string Out(ProgramRun run, CrossAppDomainDelegate action)
        {
            Environment.SetEnvironmentVariable("SVC_OUT", null);
            run.Do(action);
            return Environment.GetEnvironmentVariable("SVC_OUT");
        }

        static void Until(Func<bool> condition, string what) => Driver.Until(condition, what, 20000);

        // A form field of a request's url-encoded body, decoded as the server decodes it.
        static string Field(JObject request, string name) => ((string)request["body"] ?? "").Split('&')
            .Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2 && p[0] == name)
            .Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' '))).FirstOrDefault();

        // The logging posts escape their JSON once more inside the form value.
        static string LogField(JObject request, string name) => Uri.UnescapeDataString(Field(request, name) ?? "");

        static object Singleton(string type) =>
            typeof(MainForm).Assembly.GetType("AlveVik." + type).GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);

        static Control Find(Control root, Func<Control, bool> match) =>
            match(root) ? root : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

        static ChromiumWebBrowser MainBrowser() =>
            (ChromiumWebBrowser)Find(Driver.Current.Form, c => c is ChromiumWebBrowser b && b.JavascriptObjectRepository.IsBound("MelvaLixDesktop"));

        // ---- J7 ----

        static void EndUpdate()
        {
            if (Directory.Exists(Path.Combine(Exe, "updates"))) Directory.Delete(Path.Combine(Exe, "updates"), true);
            File.Delete(Path.Combine(Exe, "install.log"));
        }

        // The installer stand-in waits for its parent (here the test host) to exit before it writes
        // install.log and relaunches the program, so the test checks how it was started and ends it.
        static void InstallerStartedThenEnded()
        {
            string expected = Path.Combine(Exe, "updates", "99.0.0.0", "AlveVikSetup.exe") + " /silent /relaunch " + Path.Combine(Exe, "AlveVik.exe");
            int pid = 0;
            Until(() => (pid = Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d)).Where(d => d.All(char.IsDigit)).FirstOrDefault(d =>
            {
                try { return File.ReadAllText("/proc/" + d + "/cmdline").Replace('\0', ' ').Contains(expected); }
                catch (IOException) { return false; }
                catch (UnauthorizedAccessException) { return false; }
            }) is string found ? int.Parse(found) : 0) != 0, "the installer");
            try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
        }

        // Runs an update test with the installer missing at the first poll (its download fails).
        static void WithUpdate(Action<LocalServer, ProgramRun> test)
        {
            EndUpdate();
            File.Move(Installer, Installer + ".away");
            try
            {
                using (var server = new LocalServer("--update", "99.0.0.0"))
                {
                    var run = Start(server);
                    try
                    {
                        server.WaitFor("/files/AlveVikSetup.exe", r => (int)r["status"] == 404);
                        Thread.Sleep(1000);
                        File.Move(Installer + ".away", Installer);
                        test(server, run);
                    }
                    finally { run.Dispose(); }
                }
            }
            finally
            {
                if (File.Exists(Installer + ".away")) File.Move(Installer + ".away", Installer);
                EndUpdate();
            }
        }

        // J7: the poll finds the newer version and the page's update panel hears of it; its first
        // download fails; the page's forceUpdate checks again, downloads, starts the installer and exits.
        [Fact]
        public void UpdateReachesThePanelAndForceUpdateDownloadsAndInstallsIt() => WithUpdate((server, run) =>
        {
            run.Driver.CallPage("provideUpdatePanelCallback", "function:updatePanel");
            Until(() => run.Driver.CallsOf("updatePanel").Length == 1, "the update panel callback");
            run.Driver.CallPage("forceUpdate");
            InstallerStartedThenEnded();
            Assert.True(run.WaitForExit(20000));
            Assert.Contains("update_initiated", LogField(server.WaitFor("/gamesdesktoplogging.php", r => LogField(r, "value").Contains("update_initiated")), "value"));
        });

        // The page's object, kept as the window closes, then its first-login call arriving late.
        static void KeepPageAndClose() => Driver.Current.OnUi(() =>
        {
            AppDomain.CurrentDomain.SetData("page", MainBrowser().JavascriptObjectRepository.GetBoundObject("MelvaLixDesktop"));
            Driver.Current.Form.Close();
            return true;
        });

        static void LateFirstLogin()
        {
            object page = AppDomain.CurrentDomain.GetData("page");
            page.GetType().GetMethod("provideProfileInformation").Invoke(page, new object[] { Data("user_id", "4242") });
        }

        // J7, J15: first login checks again and downloads; the finished download toasts while the
        // window is hidden (behind its gate); reopening the window installs it.
        [Fact]
        public void FirstLoginDownloadsTheUpdateWhichToastsWhileHiddenAndInstallsOnReopening() => WithUpdate((server, run) =>
        {
            run.Driver.CallPage("setGK", new Dictionary<string, object> { { "arcade_update_available_toast", true } });
            run.Do(KeepPageAndClose);
            Assert.False(run.Driver.Form.Visible);
            run.Do(LateFirstLogin);
            server.WaitFor("/files/AlveVikSetup.exe", r => (int)r["status"] == 200);
            server.WaitFor("/games/desktop/app-update-available");
            run.Driver.ClickTray("Open");
            InstallerStartedThenEnded();
            Assert.True(run.WaitForExit(20000));
        });

        // ---- J8 ----

        static void PostToast(LocalServer server, params string[] pairs)
        {
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])));
                client.PostAsync(server.Url + "/_server/toast", form).Result.EnsureSuccessStatusCode();
            }
        }

        // Waits for the toast, gives "bottom-right|its text", then clicks it.
        static void ToastShownThenClicked()
        {
            Driver.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "ToastWindow" && f.Visible), "the toast", 20000);
            Driver.Current.OnUi(() =>
            {
                Form toast = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "ToastWindow");
                var area = Screen.PrimaryScreen.WorkingArea;
                Environment.SetEnvironmentVariable("SVC_OUT", (toast.Right == area.Right && toast.Bottom == area.Bottom - 12) + "|" + toast.Controls.Cast<Control>().First(c => c.Name == "BodyText").Text);
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(toast, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0) });
                return true;
            });
        }

        // J8: fetchSystemNotification fetches a toast now; it shows bottom-right; a click on one
        // without a game opens the page's tray, one with a game opens its canvas with the request ids;
        // one timed out under the cursor goes when the cursor leaves, and the poll slows down.
        [Fact]
        public void FetchedToastShowsBottomRightAndItsClickOpensTheTrayOrTheGame()
        {
            using (var server = new LocalServer("--toast", "Tray news"))
            using (var run = Start(server))
            {
                run.Driver.CallPage("provideOpenNotifTrayCallback", "function:tray");
                run.Driver.CallPage("fetchSystemNotification", Data());
                Assert.Equal("True|Tray news", Out(run, ToastShownThenClicked));
                Until(() => run.Driver.CallsOf("tray").Length == 1, "the notification tray callback");

                PostToast(server, "content_text", "Bob invited you", "app_id", "777", "app_request_ids", "11,12");
                run.Driver.CallPage("fetchSystemNotification", Data());
                Assert.Equal("True|Bob invited you", Out(run, ToastShownThenClicked));
                Until(() => run.Driver.Address?.Contains("777") == true, "the game's canvas");
                Assert.Contains("request_ids=11%2C12", run.Driver.Address);

                PostToast(server, "content_text", "Hovered");
                run.Driver.CallPage("fetchSystemNotification", Data());
                Assert.Equal("600000|1200000", Out(run, HoveredToastTimesOut));
            }
        }

        // Waits for the toast; the cursor enters it and its time runs out, then it goes once the
        // cursor is found off it. Gives the poll interval before and after.
        static void HoveredToastTimesOut()
        {
            Driver.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "ToastWindow" && f.Visible), "the toast", 20000);
            object manager = Singleton("NotificationManager");
            Form toast = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "ToastWindow");
            long before = (long)manager.GetType().GetField("CurrentTimerInterval").GetValue(manager);
            Driver.Current.OnUi(() =>
            {
                toast.GetType().GetMethod("ToastWindow_MouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(toast, new object[] { toast, EventArgs.Empty });
                return toast.GetType().GetMethod("ToastTimeout", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(toast, null);
            });
            Driver.Until(() => !Driver.Current.OnUi(() => toast.Visible), "the toast to go");
            Environment.SetEnvironmentVariable("SVC_OUT", before + "|" + manager.GetType().GetField("CurrentTimerInterval").GetValue(manager));
        }

        // J8 rule: the poll interval backs off on closes (x2 timed out, x3 closed), between two
        // minutes and a day, a poll keeps it, and a click resets it to ten minutes.
        static void Backoff()
        {
            object manager = Singleton("NotificationManager");
            var type = manager.GetType();
            Func<string, long> signal = name => Driver.Current.OnUi(() =>
            {
                type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).Invoke(manager, null);
                return (long)type.GetField("CurrentTimerInterval").GetValue(manager);
            });
            var seen = new List<long> { signal("SignalNotificationClick"), signal("SignalImplicitNotificationClose"), signal("OnTimerTick"), signal("SignalExplicitNotificationClose") };
            for (int i = 0; i < 6; i++) signal("SignalExplicitNotificationClose");
            seen.Add((long)type.GetField("CurrentTimerInterval").GetValue(manager));
            var timer = (System.Windows.Forms.Timer)type.GetField("pollingTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            seen.Add(timer.Interval);
            Environment.SetEnvironmentVariable("SVC_OUT", string.Join(",", seen));
        }

        [Fact]
        public void NotificationPollingBacksOffOnClosesAndResetsOnClick()
        {
            using (var server = new LocalServer())
            using (var run = Start(server))
            {
                Assert.Equal("600000,1200000,1200000,3600000,86400000,86400000", Out(run, Backoff));
            }
        }

        // ---- J9 ----

        // J9: events are queued and posted together; a crash is posted at once; /debuglog also
        // writes each event to a local log file beside the program.
        [Fact]
        public void EventsArePostedInBatchesCrashesAtOnceAndDebugLogLocally()
        {
            using (var server = new LocalServer())
            using (var run = Start(server))
            {
                run.Driver.CallPage("flashNotInstalled");
                Thread.Sleep(1500);
                Assert.DoesNotContain(server.Requests(), r => LogField(r, "events").Contains("flash_not_installed"));
                for (int i = 0; i < 9; i++) run.Driver.CallPage("flashNotInstalled");
                var batch = JArray.Parse(LogField(server.WaitFor("/gamesdesktoplogging.php", r => LogField(r, "events").Contains("flash_not_installed")), "events"));
                Assert.True(batch.Count >= 10, batch.ToString());

                run.Do(Crash);
                var crash = server.WaitFor("/gamesdesktoplogging.php", r => LogField(r, "value").Contains("svc crash"));
                Assert.Equal("games_desktop_uncaught_exception", Field(crash, "event"));

                foreach (var old in Directory.GetFiles(Exe, "local*.log")) File.Delete(old);
                run.Do(DebugLogged);
                Assert.Contains("games_desktop_control_used", File.ReadAllText(Directory.GetFiles(Exe, "local*.log").Single()));
            }
        }

        // What the program's unhandled-exception handler receives for a crash.
        static void Crash()
        {
            var handler = typeof(MainForm).Assembly.GetType("AlveVik.Program").GetMethod("HandleUnhandledException");
            handler.Invoke(null, new object[] { AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new InvalidOperationException("svc crash"), true) });
        }

        static void DebugLogged()
        {
            ArgumentHelper.Initialize(new[] { "AlveVik.exe", "/debuglog" });
            try { LoggingManager.Instance.LogHomeClicked(); }
            finally { ArgumentHelper.Initialize(Environment.GetCommandLineArgs()); }
        }

        // ---- J12 ----

        // J12: openFeedbackDialog opens the feedback box; submitFeedback posts the feedback with the
        // recent log to the signed-in user's bugs edge.
        [Fact]
        public void FeedbackDialogOpensAndSubmittedFeedbackIsPostedWithTheRecentLog()
        {
            using (var server = new LocalServer())
            using (var run = Start(server))
            {
                run.Driver.CallPage("openFeedbackDialog");
                run.Do(CloseFeedbackBox);

                run.Driver.CallPage("setAccessToken", "svc-token");
                run.Driver.CallPage("provideProfileInformation", Data("user_id", "4242"));
                run.Driver.CallPage("flashNotInstalled");
                run.Driver.CallPage("submitFeedback", Data("feedbackType", "Bug", "feedback", " The game froze "));
                var post = server.WaitFor("/4242/bugs");
                Assert.Contains("access_token=svc-token", (string)post["url"]);
                Assert.Equal("The game froze", (string)JObject.Parse(Field(post, "metadata"))["description"]);
                string log = ((string)JObject.Parse(Field(post, "encoded_files"))["desktop_app_log.txt"]).Split(',')[1];
                Assert.Contains("games_desktop_flash_not_installed", Encoding.UTF8.GetString(Convert.FromBase64String(log)));
            }
        }

        static void CloseFeedbackBox()
        {
            Driver.Until(() => Application.OpenForms.OfType<FeedbackBox>().Any(f => f.Visible), "the feedback box");
            Driver.Current.OnUi(() => { Application.OpenForms.OfType<FeedbackBox>().First().Close(); return true; });
        }

        // ---- J15 ----

        const string LogoutUrl = "https://www.facebook.com/logout.php?h=svc", LoginUrl = "https://www.facebook.com/login.php?next=x";

        // The backend answers the logout URL with a redirect to the login page; the browser
        // stand-in fetches nothing, so it is told.
        static void LogoutRedirects() => ChromiumWebBrowser.Redirects[LogoutUrl] = LoginUrl;

        static void UserId() => Environment.SetEnvironmentVariable("SVC_OUT", ProfileInformation.UserId ?? "none");

        // J15: the security token the page gives is sent on later posts, a login after the login
        // page is logged; logout loads the logout URL, and the login page it leads to clears the profile.
        [Fact]
        public void SessionTokensAreSentAndLogoutClearsTheProfileAtTheLoginPage()
        {
            using (var server = new LocalServer())
            {
                using (var run = Start(server))
                {
                    run.Do(LogoutRedirects);
                    run.Driver.CallPage("visitedLoginPage");
                    run.Driver.CallPage("setSecurityData", Data("csrf_token", "svc-dtsg"));
                    run.Driver.CallPage("provideProfileInformation", Data("user_id", "4242", "logout_url", LogoutUrl));
                    run.Driver.CallPage("setCurrentGameID", Data("app_id", "555", "app_name", "Svc Game"));
                    Assert.Equal("svc-dtsg", Field(server.WaitFor("/games/desktop/create_session"), "fb_dtsg"));
                    Assert.Equal("4242", Out(run, UserId));

                    run.Driver.CallPage("logout");
                    Until(() => run.Driver.Address == LoginUrl, "the login page");
                    Assert.Equal("none", Out(run, UserId));
                }
                Assert.Contains(server.Requests(), r => Field(r, "fb_dtsg") == "svc-dtsg" && LogField(r, "events").Contains("games_desktop_logged_in"));
            }
        }

        // ---- J16 ----

        static string TrayOpen(ProgramRun run) => Out(run, () => Driver.Current.OnUi(() =>
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver.Current.Form);
            Environment.SetEnvironmentVariable("SVC_OUT", tray.ContextMenu.MenuItems[0].Text);
            return true;
        }));

        static string[] OldVersion()
        {
            string game = Path.Combine(Exe, "Games", "9016");
            Directory.CreateDirectory(Path.Combine(game, "1"));
            Directory.CreateDirectory(Path.Combine(game, "2"));
            return new[] { Path.Combine(game, "1"), Path.Combine(game, "2") };
        }

        // J16: provideFBT relabels the tray; setGK runs the gate's waiting callback (the clean-up of
        // old game versions); provideLocalFBT and setLocalGK are kept for the next run.
        [Fact]
        public void TranslationsRelabelTheTrayAndGatesRunTheirCallbacksLocalOnesNextRunToo()
        {
            string settings = Path.Combine(Exe, "melvalix.settings");
            byte[] saved = File.Exists(settings) ? File.ReadAllBytes(settings) : null;
            using (var server = new LocalServer())
            {
                try
                {
                    using (var run = Start(server))
                    {
                        run.Driver.CallPage("provideFBT", Data("Open", "Apne"));
                        Assert.Equal("Apne", TrayOpen(run));
                        string[] versions = OldVersion();
                        run.Driver.CallPage("setGK", new Dictionary<string, object> { { "arcade_cleanup_old_native_game_versions", true } });
                        Until(() => !Directory.Exists(versions[0]), "the old version's deletion");
                        Assert.True(Directory.Exists(versions[1]));
                        run.Driver.CallPage("provideLocalFBT", Data("Open", "Apne lokalt"));
                        run.Driver.CallPage("setLocalGK", new Dictionary<string, object> { { "arcade_cleanup_old_native_game_versions", true } });
                    }
                    string[] again = OldVersion();
                    using (var run = Start(server))
                    {
                        Assert.Equal("Apne lokalt", TrayOpen(run));
                        Until(() => !Directory.Exists(again[0]), "the old version's deletion at start");
                    }
                }
                finally
                {
                    if (saved != null) File.WriteAllBytes(settings, saved); else File.Delete(settings);
                    if (Directory.Exists(Path.Combine(Exe, "Games", "9016"))) Directory.Delete(Path.Combine(Exe, "Games", "9016"), true);
                }
            }
        }

        // ---- J29 ----

        // A game on disk: runs until a file "exit" appears beside it.
        const string GameSource = @"using System.IO; using System.Threading;
static class Game { static void Main() {
  string exit = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, ""exit"");
  for (int i = 0; i < 600 && !File.Exists(exit); i++) Thread.Sleep(100);
  File.Delete(exit); } }";

        // J29: a hosted native game posts its game-time start only behind the gameroom_send_heartbeat
        // gate (the heartbeats follow each minute).
        [Fact]
        public void GameTimeIsPostedOnlyBehindItsGate()
        {
            string version = Path.Combine(Exe, "Games", "9029", "1");
            Directory.CreateDirectory(version);
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = Path.Combine(version, "game.exe") }, GameSource);
            Assert.False(result.Errors.HasErrors);
            try
            {
                using (var server = new LocalServer())
                using (var run = Start(server))
                {
                    run.Driver.CallPage("provideGameIsRunningCallback", "function:running");
                    var play = Data("app_id", "9029", "version", "1", "download_url", server.Url + "/files/none.zip", "engine", "unity");
                    foreach (int launch in new[] { 1, 2 })
                    {
                        if (launch == 2) run.Driver.CallPage("setGK", new Dictionary<string, object> { { "gameroom_send_heartbeat", true } });
                        run.Driver.CallPage("playCampfireStandaloneGame", play);
                        Until(() => run.Driver.CallsOf("running").Count(c => c == "[\"9029\",true]") == launch, "the game hosted");
                        Until(() => server.Requests().Count(r => ((string)r["url"]).Contains("/async/games/gametime")) == launch - 1, "the game-time posts");
                        File.WriteAllText(Path.Combine(version, "exit"), "");
                        Until(() => run.Driver.CallsOf("running").Last() == "[\"\",false]", "the game's end");
                    }
                    var post = server.Requests().First(r => ((string)r["url"]).Contains("/async/games/gametime"));
                    Assert.Equal("start|9029", Field(post, "type") + "|" + Field(post, "app_id"));
                }
            }
            finally
            {
                Directory.Delete(Path.GetDirectoryName(version), true);
            }
        }
    }
}
