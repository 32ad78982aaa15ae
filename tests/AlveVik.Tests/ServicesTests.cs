using System;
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
using Newtonsoft.Json.Linq;
using Xunit;

namespace AlveVik.Tests
{
    // J7 update, J8 notifications, J9 logging, J12 feedback, J15 session, J16 translations and gates,
    // J29 game time. Values cross into and out of the program's domain as environment variables.
    [Collection("program")]
    public class ServicesTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Installer = Path.Combine(Output, "server", "files", "AlveVikSetup.exe");
        static readonly string Exe = Output;

        static ProgramRun Start(LocalServer server)
        {
            var run = new ProgramRun(server);
            Driver.Until(() => run.Driver.Address != null, "the start URL");
            return run;
        }

        static Dictionary<string, object> Data(params string[] pairs)
        {
            var data = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) data[pairs[i]] = pairs[i + 1];
            return data;
        }

        static string Out(ProgramRun run, CrossAppDomainDelegate action)
        {
            Environment.SetEnvironmentVariable("SVC_OUT", null);
            run.Do(action);
            return Environment.GetEnvironmentVariable("SVC_OUT");
        }

        static void Until(Func<bool> condition, string what) => Driver.Until(condition, what, 20000);

        static string Body(JObject request) => Uri.UnescapeDataString(((string)request["body"] ?? "").Replace('+', ' '));

        // The installer stand-in ran as "<package> /silent /relaunch <program>" and wrote so beside it.
        static bool Installed() => File.Exists(Path.Combine(Exe, "install.log"))
            && File.ReadAllText(Path.Combine(Exe, "install.log")).Contains(Path.Combine("updates", "99.0.0.0", "AlveVikSetup.exe") + " /silent /relaunch");

        static void EndUpdate()
        {
            if (Directory.Exists(Path.Combine(Exe, "updates"))) Directory.Delete(Path.Combine(Exe, "updates"), true);
            File.Delete(Path.Combine(Exe, "install.log"));
        }

        static object Singleton(string type) =>
            typeof(AlveVik.MainForm).Assembly.GetType("AlveVik." + type).GetProperty("Instance", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).GetValue(null);

        static Control Find(Control root, Func<Control, bool> match) =>
            match(root) ? root : root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null);

        // J7: the poll finds the newer version, the page's update panel hears of it, the installer is
        // downloaded, and the page's forceUpdate starts it and ends the program.
        [Fact]
        public void UpdateReachesThePanelAndForceUpdateInstallsIt()
        {
            EndUpdate();
            using (var server = new LocalServer("--update", "99.0.0.0"))
            {
                var run = Start(server);
                try
                {
                    server.WaitFor("/canvas_frame/updates");
                    run.Driver.CallPage("provideUpdatePanelCallback", "function:updatePanel");
                    Until(() => run.Driver.CallsOf("updatePanel").Length == 1, "the update panel callback");
                    server.WaitFor("/files/AlveVikSetup.exe");
                    Until(() => File.Exists(Path.Combine(Exe, "updates", "99.0.0.0", "AlveVikSetup.exe")), "the downloaded installer");
                    Thread.Sleep(500);

                    run.Driver.CallPage("forceUpdate");
                    Until(Installed, "the installer");
                    Assert.True(run.WaitForExit(20000));
                    Assert.Contains("update_initiated", Body(server.WaitFor("/gamesdesktoplogging.php", r => Body(r).Contains("update_initiated"))));
                }
                finally
                {
                    run.Dispose();
                    EndUpdate();
                }
            }
        }

        // J7, J15: first login checks again and downloads (the first download failed); the finished
        // download toasts while the window is hidden behind its gate; reopening installs it.
        [Fact]
        public void FirstLoginDownloadsTheUpdateWhichToastsWhileHiddenAndInstallsOnReopening()
        {
            EndUpdate();
            File.Move(Installer, Installer + ".away");
            using (var server = new LocalServer("--update", "99.0.0.0"))
            {
                var run = Start(server);
                try
                {
                    server.WaitFor("/files/AlveVikSetup.exe", r => (int)r["status"] == 404);
                    Thread.Sleep(1000);
                    File.Move(Installer + ".away", Installer);
                    run.Driver.CallPage("setGK", new Dictionary<string, object> { { "arcade_update_available_toast", true } });
                    run.Do(() => Driver.Current.OnUi(() => { Driver.Current.Form.Close(); return true; }));
                    Assert.False(run.Driver.Form.Visible);

                    run.Driver.CallPage("provideProfileInformation", Data("user_id", "4242", "logout_url", "https://www.facebook.com/logout.php?h=x"));
                    server.WaitFor("/files/AlveVikSetup.exe", r => (int)r["status"] == 200);
                    server.WaitFor("/games/desktop/app-update-available");

                    run.Driver.ClickTray("Open");
                    Until(Installed, "the installer");
                    Assert.True(run.WaitForExit(20000));
                }
                finally
                {
                    if (File.Exists(Installer + ".away")) File.Move(Installer + ".away", Installer);
                    run.Dispose();
                    EndUpdate();
                }
            }
        }

        static void PostToast(LocalServer server, params string[] pairs)
        {
            using (var client = new HttpClient())
            {
                var form = new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])));
                client.PostAsync(server.Url + "/_server/toast", form).Result.EnsureSuccessStatusCode();
            }
        }

        // The toast window, once it shows; "x,y,visible" of it against the screen's working area.
        static void ToastPlace()
        {
            Driver.Until(() => Application.OpenForms.Cast<Form>().Any(f => f.GetType().Name == "ToastWindow" && f.Visible), "the toast", 20000);
            Driver.Current.OnUi(() =>
            {
                Form toast = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "ToastWindow");
                var area = Screen.PrimaryScreen.WorkingArea;
                Environment.SetEnvironmentVariable("SVC_OUT", (toast.Right == area.Right && toast.Bottom == area.Bottom - 12) + "|" + toast.Controls.Cast<Control>().First(c => c.Name == "BodyText").Text);
                return true;
            });
        }

        static void ClickToast()
        {
            Driver.Current.OnUi(() =>
            {
                Form toast = Application.OpenForms.Cast<Form>().First(f => f.GetType().Name == "ToastWindow");
                typeof(Control).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(toast, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 20, 20, 0) });
                return true;
            });
        }

        // J8: fetchSystemNotification fetches a toast now; it shows bottom-right; a click opens the
        // game's canvas with the request ids, and one without a game opens the page's tray.
        [Fact]
        public void FetchedToastShowsBottomRightAndItsClickOpensTheGameOrTheTray()
        {
            using (var server = new LocalServer("--toast", "Tray news"))
            using (var run = Start(server))
            {
                run.Driver.CallPage("provideOpenNotifTrayCallback", "function:tray");
                run.Driver.CallPage("fetchSystemNotification", Data());
                Assert.Equal("True|Tray news", Out(run, ToastPlace));
                ClickOut(run);
                Until(() => run.Driver.CallsOf("tray").Length == 1, "the notification tray callback");

                PostToast(server, "content_text", "Bob invited you", "app_id", "777", "app_request_ids", "11,12");
                run.Driver.CallPage("fetchSystemNotification", Data());
                Assert.Equal("True|Bob invited you", Out(run, ToastPlace));
                ClickOut(run);
                Until(() => run.Driver.Address?.Contains("777") == true, "the game's canvas");
                Assert.Contains("request_ids=11%2C12", run.Driver.Address);
            }
        }

        static void ClickOut(ProgramRun run) => run.Do(ClickToast);

        // J8 rule: the poll interval backs off on closes (x2 timed out, x3 closed), between two
        // minutes and a day, and a click resets it to ten minutes.
        static void Backoff()
        {
            object manager = Singleton("NotificationManager");
            var type = manager.GetType();
            Func<string, long> signal = name => Driver.Current.OnUi(() =>
            {
                type.GetMethod(name).Invoke(manager, null);
                return (long)type.GetField("CurrentTimerInterval").GetValue(manager);
            });
            var seen = new List<long> { signal("SignalNotificationClick"), signal("SignalImplicitNotificationClose"), signal("SignalExplicitNotificationClose") };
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
                Assert.Equal("600000,1200000,3600000,86400000,86400000", Out(run, Backoff));
            }
        }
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
                Assert.DoesNotContain(server.Requests(), r => Body(r).Contains("flash_not_installed"));
                for (int i = 0; i < 9; i++) run.Driver.CallPage("flashNotInstalled");
                var batch = JArray.Parse(Body(server.WaitFor("/gamesdesktoplogging.php", r => Body(r).Contains("flash_not_installed"))).Substring("events=".Length));
                Assert.True(batch.Count >= 10, batch.ToString());

                run.Do(Crash);
                Assert.StartsWith("event=games_desktop_uncaught_exception", Body(server.WaitFor("/gamesdesktoplogging.php", r => Body(r).Contains("svc crash"))));

                foreach (var old in Directory.GetFiles(Exe, "local*.log")) File.Delete(old);
                run.Do(DebugLogged);
                Assert.Contains("games_desktop_control_used", File.ReadAllText(Directory.GetFiles(Exe, "local*.log").Single()));
            }
        }

        static void Crash()
        {
            var handler = typeof(AlveVik.MainForm).Assembly.GetType("AlveVik.Program").GetMethod("HandleUnhandledException");
            handler.Invoke(null, new object[] { AppDomain.CurrentDomain, new UnhandledExceptionEventArgs(new InvalidOperationException("svc crash"), true) });
        }

        static void DebugLogged()
        {
            ArgumentHelper.Initialize(new[] { "AlveVik.exe", "/debuglog" });
            try { LoggingManager.Instance.LogHomeClicked(); }
            finally { ArgumentHelper.Initialize(Environment.GetCommandLineArgs()); }
        }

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
                string body = Body(post);
                Assert.Contains("\"description\":\"The game froze\"", body);
                string log = body.Substring(body.IndexOf("base64,") + 7).Split('"')[0];
                Assert.Contains("games_desktop_flash_not_installed", Encoding.UTF8.GetString(Convert.FromBase64String(log)));
            }
        }

        static void CloseFeedbackBox()
        {
            Driver.Until(() => Application.OpenForms.OfType<FeedbackBox>().Any(f => f.Visible), "the feedback box");
            Driver.Current.OnUi(() => { Application.OpenForms.OfType<FeedbackBox>().First().Close(); return true; });
        }

        // J15: the profile, access token and security token the page gives are used: later posts carry
        // fb_dtsg, a login after the login page is logged; logout loads the logout URL, and the login
        // page it leads to clears the profile.
        [Fact]
        public void SessionTokensAreSentAndLogoutClearsTheProfileAtTheLoginPage()
        {
            using (var server = new LocalServer())
            {
                using (var run = Start(server))
                {
                    run.Driver.CallPage("visitedLoginPage");
                    run.Driver.CallPage("setSecurityData", Data("csrf_token", "svc-dtsg"));
                    run.Driver.CallPage("provideProfileInformation", Data("user_id", "4242", "logout_url", "https://www.facebook.com/logout.php?h=svc"));
                    run.Driver.CallPage("setCurrentGameID", Data("app_id", "555", "app_name", "Svc Game"));
                    Assert.Contains("fb_dtsg=svc-dtsg", Body(server.WaitFor("/games/desktop/create_session")));

                    run.Driver.CallPage("logout");
                    Until(() => run.Driver.Address == "https://www.facebook.com/logout.php?h=svc", "the logout URL");
                    Assert.Equal("4242", Out(run, UserId));
                    run.Do(LoginPage);
                    Assert.Null(Out(run, UserId));
                }
                Assert.Contains(server.Requests(), r => Body(r).StartsWith("events=") && Body(r).Contains("games_desktop_logged_in") && Body(r).Contains("fb_dtsg=svc-dtsg"));
            }
        }

        static void UserId() => Environment.SetEnvironmentVariable("SVC_OUT", ProfileInformation.UserId);

        static void LoginPage() => Driver.Current.OnUi(() =>
        {
            var browser = (ChromiumWebBrowser)Find(Driver.Current.Form, c => c is ChromiumWebBrowser b && b.JavascriptObjectRepository.IsBound("MelvaLixDesktop"));
            browser.Load("https://www.facebook.com/login.php?next=x");
            return true;
        });

        static string TrayOpen(ProgramRun run) => Out(run, () => Driver.Current.OnUi(() =>
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver.Current.Form);
            Environment.SetEnvironmentVariable("SVC_OUT", tray.ContextMenu.MenuItems[0].Text);
            return true;
        }));

        static string[] OldVersion()
        {
            string game = Path.Combine(Exe, "Games", "svc-9001");
            Directory.CreateDirectory(Path.Combine(game, "1.0"));
            Directory.CreateDirectory(Path.Combine(game, "2.0"));
            return new[] { Path.Combine(game, "1.0"), Path.Combine(game, "2.0") };
        }

        // J16: provideFBT relabels the tray; setGK runs the gate's waiting callback (the clean-up of
        // old game versions); provideLocalFBT and setLocalGK are kept for the next run.
        [Fact]
        public void TranslationsRelabelTheTrayAndGatesRunTheirCallbacksLocalOnesNextRunToo()
        {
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
                        run.Driver.CallPage("provideLocalFBT", Data("Open", "Open"));
                        run.Driver.CallPage("setLocalGK", new Dictionary<string, object> { { "arcade_cleanup_old_native_game_versions", false } });
                    }
                }
                finally
                {
                    if (Directory.Exists(Path.Combine(Exe, "Games", "svc-9001"))) Directory.Delete(Path.Combine(Exe, "Games", "svc-9001"), true);
                }
            }
        }
            // J29: the game-time posts go out only behind the gameroom_send_heartbeat gate, each naming its
        // step and game (a running native game sends start, then a heartbeat each minute).
        [Fact]
        public void GameTimeIsPostedOnlyBehindItsGate()
        {
            using (var server = new LocalServer())
            using (var run = Start(server))
            {
                run.Do(Heartbeat);
                run.Driver.CallPage("setGK", new Dictionary<string, object> { { "gameroom_send_heartbeat", true } });
                run.Do(Heartbeat);
                var posts = server.Requests().Where(r => ((string)r["url"]).Contains("/async/games/gametime")).ToList();
                Assert.Single(posts);
                Assert.Contains("type=heartbeat&app_id=555", Body(posts[0]));
            }
        }

        static void Heartbeat()
        {
            var view = Driver.Current.OnUi(() => (MainView)Find(Driver.Current.Form, c => c is MainView));
            typeof(GameEngineManager).GetMethod("SendGameTimeAsyncRequest", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(view.GameEngine.Value, new object[] { "heartbeat", "555" });
        }
    }
}
