using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace AlveVik.Tests
{
    // J28, J31: screenshots of a hosted game, payments and livestreaming, driven as the page would,
    // the page inside each social dialog finishing it by loading its result address.
    [Collection("program")]
    public class SocialTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        static AppDomain Domain(ProgramRun run) =>
            (AppDomain)typeof(ProgramRun).GetField("domain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run);

        // Inside the program's domain.
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static string Arg(string key) => (string)AppDomain.CurrentDomain.GetData(key);

        // The page's playCampfireStandaloneGame for a tiny game (it waits) zipped on the server.
        static Process PlayGame(ProgramRun run, LocalServer server, string appId, string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "alvevik-social-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll" }) { OutputAssembly = Path.Combine(dir, "game.exe"), GenerateExecutable = true },
                "class Game { static void Main() { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"pid.txt\", " +
                "\"\" + System.Diagnostics.Process.GetCurrentProcess().Id); System.Threading.Thread.Sleep(90000); } }");
            Assert.False(result.Errors.HasErrors);
            string zip = Path.Combine(Output, "server", "files", "social-" + appId + ".zip");
            File.Delete(zip);
            Type.GetType("System.IO.Compression.ZipFile, System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
                .GetMethod("CreateFromDirectory", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { dir, zip });
            run.Driver.CallPage("setCurrentGameID", new Dictionary<string, object> { { "app_id", appId }, { "app_name", name } });
            run.Driver.CallPage("playCampfireStandaloneGame", new Dictionary<string, object>
            {
                { "app_id", appId }, { "version", "1" }, { "download_url", server.Url + "/files/social-" + appId + ".zip" },
                { "premium_product_id", "" }, { "engine", "unity" },
            });
            string games = Path.Combine(Output, "Games", appId);
            Func<string> pid = () => Directory.Exists(games) ? Directory.GetFiles(games, "pid.txt", SearchOption.AllDirectories).FirstOrDefault() : null;
            Driver.Until(() => pid() != null && File.ReadAllText(pid()).Length > 0, "the game", 30000);
            return Process.GetProcessById(int.Parse(File.ReadAllText(pid())));
        }

        // Waits for the social dialog whose address holds `opening` and loads `address` into its
        // browser, as the page would when it finishes; answers the address the dialog had opened.
        static string FinishDialog(ProgramRun run, string opening, string address)
        {
            Domain(run).SetData("opening", opening);
            Domain(run).SetData("address", address);
            run.Do(() =>
            {
                Func<CefSharp.WinForms.ChromiumWebBrowser> find = () => Application.OpenForms.OfType<Form>()
                    .Where(f => f.GetType().Name == "SocialPluginBrowserDialog" && f.Visible && !f.IsDisposed)
                    .Select(f => All(f).OfType<CefSharp.WinForms.ChromiumWebBrowser>().Single())
                    .FirstOrDefault(b => b.Address.Contains(Arg("opening")));
                Driver.Until(() => find() != null, "the dialog " + Arg("opening"));
                var browser = find();
                AppDomain.CurrentDomain.SetData("opened", browser.Address);
                browser.Invoke(new Action(() => browser.Load(Arg("address"))));
            });
            return (string)Domain(run).GetData("opened");
        }

        // J28: the page's gameTakeScreenshot for a hosted game: the panel is captured and saved as
        // "<game name> <time>.png", uploaded to the game's session, and the share dialog opens on
        // the uploaded photo, taking down the "uploading" dialog.
        [Fact]
        public void NativeScreenshotIsSavedUploadedAndShared()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "alvevik-social-" + Guid.NewGuid().ToString("N")));
            Process game = null;
            string saved = null;
            try
            {
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    game = PlayGame(run, server, "7302", "Sky Race");
                    DateTime before = DateTime.Now.AddSeconds(-1);
                    run.Driver.CallPage("gameTakeScreenshot", new Dictionary<string, object> { { "isWebGame", false }, { "screenshotWidth", 200 } });

                    run.Do(() => Driver.Until(() => Application.OpenForms.OfType<Form>().Any(f => f.GetType().Name == "SocialPluginBrowserDialog" && f.Visible && f.Left < 10000)
                        && Application.OpenForms.OfType<ScreenshotUploadingDialog>().All(d => !d.Visible), "the share dialog in place of the uploading one"));
                    string opened = FinishDialog(run, "/games/share", "https://www.facebook.com/?post_id=77");
                    string photoId = Regex.Match(Uri.UnescapeDataString(opened), @"media\[\]=(\d+)").Groups[1].Value;
                    Assert.Contains("app_id=7302", opened);
                    var upload = server.WaitFor("/games/desktop/screenshot_upload");
                    Assert.Contains("session_id", upload.ToString());
                    using (var image = System.Drawing.Image.FromFile(Path.Combine(Output, "server", "files", "uploads", photoId + ".png")))
                        Assert.Equal(200, image.Width);

                    run.Do(() =>
                    {
                        Driver.Until(() => !Application.OpenForms.OfType<Form>().Any(f => f.GetType().Name == "SocialPluginBrowserDialog" && f.Visible), "the share dialog to close");
                        AppDomain.CurrentDomain.SetData("folder", FileHelper.ScreenshotDirectory);
                    });
                    saved = Directory.GetFiles((string)Domain(run).GetData("folder"), "Sky Race *.png").Single(f => File.GetLastWriteTime(f) >= before);
                    DateTime taken = DateTime.ParseExact(Path.GetFileNameWithoutExtension(saved).Substring(9), "yyyyMMdd HHmmss", null);
                    Assert.InRange(taken, before, DateTime.Now);
                    using (var image = System.Drawing.Image.FromFile(saved))
                        Assert.True(image.Width > 200 && image.Height > 0);
                }
            }
            finally
            {
                try { game?.Kill(); } catch (InvalidOperationException) { }
                if (saved != null) File.Delete(saved);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                try { Directory.Delete(Path.Combine(Output, "Games", "7302"), true); } catch (IOException) { }
            }
        }
    }
}
