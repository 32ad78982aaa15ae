using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AlveVik.Tests
{
    [Collection("program")]
    public class StartTests
    {
        // J1: the first copy checks the version, opens its window and loads the start URL; offline
        // (nothing answers the check) it goes on all the same.
        [Fact]
        public void FirstCopyOpensTheWindowOnTheStartUrl()
        {
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                server.WaitFor("/gameroom/check_blocked_version");
                Driver.Until(() => run.Driver.Address != null, "the start URL");
                Assert.Contains("/gameroom", run.Driver.Address);
                Assert.True(run.Driver.Form.Visible);
            }
            var offline = new LocalServer();
            offline.Dispose();
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AlveVik.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["ALVEVIK_SERVER_URL"] = offline.Url;
            using (var program = Process.Start(start))
            {
                bool exited = program.WaitForExit(5000);
                if (!exited) program.Kill();
                Assert.False(exited);
            }
        }

        // J1: the device GUID is kept in settings across two runs; the opening is logged to the server;
        // the window opens with its splash and tray icon.
        [Fact]
        public void DeviceGuidIsKeptAndTheOpeningLogged()
        {
            using (var server = new LocalServer())
            {
                string first;
                using (var run = new ProgramRun(server))
                {
                    run.Do(() => AppDomain.CurrentDomain.SetData("guid", RequestHelper.DeviceGuid));
                    first = (string)run.Domain.GetData("guid");
                    run.Do(() =>
                    {
                        Control splash = Driver.Current.Form.Controls.Find("splashScreen", false).Single();
                        var tray = (NotifyIcon)typeof(MainForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Driver.Current.Form);
                        Assert.True(tray.Visible && tray.Icon != null && splash.Controls.Count == 1);
                    });
                }
                Assert.True(Guid.TryParse(first, out _));
                Assert.Contains(server.Requests(), r => ((string)r["url"]).Contains("/gamesdesktoplogging.php") && ((string)r["body"]).Contains("games_desktop_opened_app"));
                using (var run = new ProgramRun(server))
                {
                    run.Do(() => AppDomain.CurrentDomain.SetData("guid", RequestHelper.DeviceGuid));
                    Assert.Equal(first, run.Domain.GetData("guid"));
                }
            }
        }

        // J1 start URL rules: home, /gameid, a gameid link with source and canvas params, auto-login
        // (all four of /id /n /h /r, else none).
        [Fact]
        public void StartUrlFollowsTheLaunchArguments()
        {
            string Start(params string[] arguments)
            {
                ArgumentHelper.Initialize(new[] { "AlveVik.exe" }.Concat(arguments).ToArray());
                return RequestHelper.StartupUrlWithArguments;
            }

            Assert.Equal("https://www.facebook.com/gameroom?initialize=true", Start());
            Assert.Equal("https://apps.facebook.com/123/?initialize=true&fbsource=games_desktop_shortcut", Start("/gameid", "123"));
            Assert.Equal("https://apps.facebook.com/77/?initialize=true&k=v&fbsource=src",
                Start("melvalix://gameid/77?fbsource=src&canvas_params=" + Uri.EscapeDataString("{\"k\":\"v\"}")));
            Assert.Equal("https://apps.facebook.com/123/?initialize=true&fbsource=games_desktop_shortcut", Start("/gameid", "123", "melvalix://gameid/77"));
            Assert.Equal("https://www.facebook.com/gameroom?initialize=true", Start("/id", "1", "/n", "nm", "/h", "hs"));
            Assert.Equal("https://www.facebook.com/login.php?next=" + Uri.EscapeDataString("https://www.facebook.com/gameroom?initialize=true") + "&id=1&n=nm&h=hs&r=rf",
                Start("/id", "1", "/n", "nm", "/h", "hs", "/r", "rf"));
        }
    }
}
