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

        // Installer stand-ins the program started ("<package> /silent /relaunch <AlveVik.exe>").
        static int[] Installers() => Directory.GetDirectories("/proc").Select(d => Path.GetFileName(d))
            .Where(p => p.All(char.IsDigit)).Where(p =>
            {
                try { string c = File.ReadAllText("/proc/" + p + "/cmdline"); return c.Contains("AlveVikSetup.exe") && c.Contains("/relaunch"); }
                catch (IOException) { return false; }
            }).Select(int.Parse).ToArray();

        static void EndUpdate()
        {
            foreach (int pid in Installers()) try { Process.GetProcessById(pid).Kill(); } catch (ArgumentException) { }
            if (Directory.Exists(Path.Combine(Output, "updates"))) Directory.Delete(Path.Combine(Output, "updates"), true);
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
                var run = new ProgramRun(server);
                try
                {
                    server.WaitFor("/canvas_frame/updates");
                    run.Driver.CallPage("provideUpdatePanelCallback", "function:updatePanel");
                    Until(() => run.Driver.CallsOf("updatePanel").Length == 1, "the update panel callback");
                    server.WaitFor("/files/AlveVikSetup.exe");
                    Until(() => File.Exists(Path.Combine(Output, "updates", "99.0.0.0", "AlveVikSetup.exe")), "the downloaded installer");
                    Thread.Sleep(500);

                    run.Driver.CallPage("forceUpdate");
                    Until(() => Installers().Length == 1, "the installer");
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
                var run = new ProgramRun(server);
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
                    Until(() => Installers().Length == 1, "the installer");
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
            using (var run = new ProgramRun(server))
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
            using (var run = new ProgramRun(server))
            {
                Assert.Equal("600000,1200000,3600000,86400000,86400000", Out(run, Backoff));
            }
        }
    }
}
