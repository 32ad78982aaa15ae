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
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // J28, J31: screenshots of a hosted game, payments and livestreaming, driven as the page would,
    // the page inside each social dialog finishing it by loading its result address.
    [Collection("program")]
    public class SocialTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        // Inside the program's domain.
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
            run.Domain.SetData("opening", opening);
            run.Domain.SetData("address", address);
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
            return (string)run.Domain.GetData("opened");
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
                    saved = Directory.GetFiles((string)run.Domain.GetData("folder"), "Sky Race *.png").Single(f => File.GetLastWriteTime(f) >= before);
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

        // J31: the page's showPaymentDialog opens the pay dialog; a completed purchase reaches the
        // purchase-success callback, a cancelled one does not.
        [Fact]
        public void PaymentDialogCallsThePurchaseSuccessCallbackOnlyWhenCompleted()
        {
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                run.Driver.CallPage("provideGamePurchaseSuccessCallback", "function:purchased");
                var pay = new Dictionary<string, object> { { "app_id", "7303" }, { "product_id", "gold" }, { "quantity", "2" } };
                run.Driver.CallPage("showPaymentDialog", pay);
                string opened = FinishDialog(run, "/dialog/pay", "https://www.facebook.com/?payment_id=901&amount=1.99&currency=USD" +
                    "&app_id=7303&product_id=gold&quantity=2&purchase_time=1500000000&status=completed&signed_request=abc.def");
                Assert.Contains("app_id=7303", opened);
                Assert.Contains("product_id=gold", opened);
                Driver.Until(() => run.Driver.CallsOf("purchased").Length == 1, "the purchase-success callback");
                var paid = Newtonsoft.Json.Linq.JObject.Parse((string)Newtonsoft.Json.Linq.JArray.Parse(run.Driver.CallsOf("purchased")[0])[0]);
                Assert.Equal("901", (string)paid["PaymentId"]);
                Assert.Equal("gold", (string)paid["ProductId"]);
                Assert.Equal("completed", (string)paid["Status"]);

                run.Driver.CallPage("showPaymentDialog", pay);
                FinishDialog(run, "/dialog/pay", "https://www.facebook.com/?error_code=1383010&error_message=User+canceled");
                run.Do(() => Driver.Until(() => !Application.OpenForms.OfType<Form>().Any(f => f.GetType().Name == "SocialPluginBrowserDialog" && f.Visible), "the dialog to close"));
                System.Threading.Thread.Sleep(500);
                Assert.Single(run.Driver.CallsOf("purchased"));
            }
        }

        // J31: livestreaming is offered; showGoLiveDialog creates the broadcast, starts the helper on
        // its stream URL and this process's id, publishes it and calls the went-live callback;
        // stopLivestream stops the helper and calls the cancelled-live callback once, as a cancelled
        // create dialog does and a helper that dies by itself.
        [Fact]
        public void GoLiveStartsTheHelperAndStopLivestreamEndsIt()
        {
            string record = Path.Combine(Output, "OutputDuplication.log");
            File.Delete(record);
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                run.Driver.CallPage("provideSupportsLivestreamingCallback", "function:supports");
                Assert.Equal(new[] { "[true]" }, run.Driver.CallsOf("supports"));
                run.Driver.CallPage("provideWentLiveCallback", "function:live");
                run.Driver.CallPage("provideCancelledLiveDialogCallback", "function:cancelled");
                run.Driver.CallPage("setCurrentGameID", new Dictionary<string, object> { { "app_id", "7304" } });

                run.Driver.CallPage("showGoLiveDialog", (object)null);
                string opened = FinishDialog(run, "phase=create", "https://www.facebook.com/?id=55&stream_url=rtmp%3A%2F%2F127.0.0.1%2Flive%2F55" +
                    "&secure_stream_url=rtmps%3A%2F%2F127.0.0.1%2Flive%2F55");
                Assert.Contains("app_id=7304", opened);
                opened = FinishDialog(run, "phase=publish", "https://www.facebook.com/?published=1");
                Assert.Contains("broadcast_data", opened);
                Driver.Until(() => run.Driver.CallsOf("live").Length == 1, "the went-live callback");
                Assert.Contains("rtmps://127.0.0.1/live/55", run.Driver.CallsOf("live")[0]);

                Driver.Until(() => File.Exists(record) && File.ReadAllText(record).Contains("startLivestream"), "the stream");
                Assert.Equal(new[] { "configureStreamSettings 30 400000 5 1.5", "startLivestream rtmps://127.0.0.1/live/55" }, File.ReadAllLines(record));
                var helper = Process.GetProcessById(HelperId(run));
                string commandLine = File.ReadAllText("/proc/" + helper.Id + "/cmdline").Replace('\0', ' ');
                Assert.Contains(Path.Combine(Output, "GameroomLivestreamHelper.exe") + " rtmps://127.0.0.1/live/55 " + Process.GetCurrentProcess().Id, commandLine);
                Assert.Empty(run.Driver.CallsOf("cancelled"));

                run.Driver.CallPage("stopLivestream", (object)null);
                Assert.True(helper.WaitForExit(10000));
                Driver.Until(() => run.Driver.CallsOf("cancelled").Length == 1, "the cancelled-live callback");
                Assert.Equal("stop", File.ReadAllLines(record).Last());
                run.OnUi(() => Driver.Current.Form.LoadGame("55"));
                Assert.Single(run.Driver.CallsOf("cancelled"));

                run.Driver.CallPage("showGoLiveDialog", (object)null);
                FinishDialog(run, "phase=create", "https://www.facebook.com/?error_code=4201");
                Driver.Until(() => run.Driver.CallsOf("cancelled").Length == 2, "the cancelled-live callback again");
                Assert.Single(run.Driver.CallsOf("live"));

                // A helper that dies by itself is reported as crashed, and the page hears the stream
                // closed. (Once the stop above has let its helper go; its stop file, touched in the
                // last five seconds, would stop a new helper at once.)
                Driver.Until(() => HelperId(run) == 0, "the stopped helper let go");
                File.Delete(Path.Combine(Output, "stream_stop"));
                run.Driver.CallPage("showGoLiveDialog", (object)null);
                FinishDialog(run, "phase=create", "https://www.facebook.com/?id=56&stream_url=rtmp%3A%2F%2F127.0.0.1%2Flive%2F56&secure_stream_url=rtmps%3A%2F%2F127.0.0.1%2Flive%2F56");
                FinishDialog(run, "phase=publish", "https://www.facebook.com/?published=1");
                Driver.Until(() => run.Driver.CallsOf("live").Length == 2, "the went-live callback again");
                Process.GetProcessById(HelperId(run)).Kill();
                Driver.Until(() => run.Driver.CallsOf("cancelled").Length == 3, "the cancelled-live callback after the crash");
            }
        }

        // The id of the livestream helper the program started, 0 when there is none.
        static int HelperId(ProgramRun run)
        {
            run.Do(() => AppDomain.CurrentDomain.SetData("helper", ((Process)typeof(MainForm).Assembly.GetType("AlveVik.LGSProcHelper")
                .GetField("lgsProc", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null))?.Id ?? 0));
            return (int)run.Domain.GetData("helper");
        }
    }
}

