using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // J27, J28, J30, J31: a running hosted game (a tiny program compiled here, which writes its
    // command line to args.txt beside itself and waits), driven as the page, Windows and the game would.
    [Collection("program")]
    public class GamePlayTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        static readonly string Games = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Games");

        static string CompileGame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "alvevik-game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll" }) { OutputAssembly = Path.Combine(dir, "game.exe"), GenerateExecutable = true },
                "class Game { static void Main(string[] a) { System.IO.File.WriteAllText(System.AppDomain.CurrentDomain.BaseDirectory + \"args.txt\", " +
                "System.Diagnostics.Process.GetCurrentProcess().Id + \" \" + string.Join(\" \", a)); System.Threading.Thread.Sleep(90000); } }");
            Assert.False(result.Errors.HasErrors);
            return dir;
        }

        // The game's command line, once it has started (its pid first); the file is taken away.
        static string[] WaitForGame(string dir)
        {
            Func<string> file = () => Directory.Exists(dir) ? Directory.GetFiles(dir, "args.txt", SearchOption.AllDirectories).FirstOrDefault() : null;
            Driver.Until(() => file() != null && File.ReadAllText(file()).Length > 0, "the game", 30000);
            string path = file();
            string[] args = File.ReadAllText(path).Split(' ');
            File.Delete(path);
            return args;
        }

        static void EndGame(string[] args)
        {
            try { Process.GetProcessById(int.Parse(args[0])).Kill(); } catch (ArgumentException) { }
        }

        static T Get<T>(ProgramRun run, string key) => (T)run.Domain.GetData(key);

        // Inside the program's domain.
        static MainForm Form => Driver.Current.Form;
        static GameEngineManager Engine => All(Form).OfType<MainView>().First().GameEngine.Value;
        static T OnUi<T>(Func<T> f) => Driver.Current.OnUi(f);
        static string Arg(string key) => (string)AppDomain.CurrentDomain.GetData(key);
        static void Put(string key, object value) => AppDomain.CurrentDomain.SetData(key, value);

        // The page's debugGenericGame: the user picks the game in the file dialog.
        static string[] DebugGenericGame(ProgramRun run)
        {
            string dir = CompileGame();
            run.Driver.CallPage("debugGenericGame");
            run.Domain.SetData("exe", Path.Combine(dir, "game.exe"));
            run.Do(() =>
            {
                Driver.Until(() => Application.OpenForms.OfType<Form>().Any(f => f.Text == "Open"), "the file dialog");
                Form dialog = Application.OpenForms.OfType<Form>().First(f => f.Text == "Open");
                dialog.Invoke(new Action(() =>
                {
                    All(dialog).OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = Arg("exe");
                    All(dialog).OfType<Button>().First(b => b.Text == "Open").PerformClick();
                }));
            });
            return WaitForGame(dir);
        }

        // The page's playCampfireStandaloneGame for the game zipped on the server: download, unzip, launch.
        static string[] PlayGame(ProgramRun run, LocalServer server, string appId, string productId)
        {
            string zip = Path.Combine(Output, "server", "files", "gameplay-" + appId + ".zip");
            File.Delete(zip);
            {
                Type.GetType("System.IO.Compression.ZipFile, System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089")
                    .GetMethod("CreateFromDirectory", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { CompileGame(), zip });
            }
            run.Driver.CallPage("setCurrentGameID", new Dictionary<string, object> { { "app_id", appId } });
            run.Driver.CallPage("playCampfireStandaloneGame", new Dictionary<string, object>
            {
                { "app_id", appId }, { "version", "1" }, { "download_url", server.Url + "/files/gameplay-" + appId + ".zip" },
                { "premium_product_id", productId }, { "engine", "unity" },
            });
            return WaitForGame(Path.Combine(Games, appId));
        }

        // The page inside the open social dialog finishing at the given address; answers the address
        // the dialog had opened.
        static string FinishDialog(ProgramRun run, string address)
        {
            run.Domain.SetData("address", address);
            run.Do(() =>
            {
                Driver.Until(() => Application.OpenForms.OfType<Form>().Any(f => f.GetType().Name == "SocialPluginBrowserDialog" && f.Visible), "the dialog");
                Form dialog = Application.OpenForms.OfType<Form>().First(f => f.GetType().Name == "SocialPluginBrowserDialog");
                var browser = All(dialog).OfType<CefSharp.WinForms.ChromiumWebBrowser>().Single();
                Put("opened", browser.Address);
                dialog.Invoke(new Action(() => browser.Load(Arg("address"))));
            });
            return Get<string>(run, "opened");
        }

        // Alt+Enter as Windows delivers the registered hot key (modifiers in the low word of lParam).
        static void AltEnter() => OnUi(() =>
        {
            Message m = Message.Create(Form.Handle, NativeHelpers.WM_HOTKEY, (IntPtr)1, (IntPtr)((13 << 16) | 1));
            typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { m });
            return true;
        });

        static DismissableTooltipWindow Tooltip =>
            (DismissableTooltipWindow)typeof(GameEngineManager).GetField("FullScreenTooltipWindow", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Engine);

        // J27: the page's gameEnterFullscreen and Alt+Enter hide the window behind the game with the
        // exit hint; Alt+Enter brings everything back; "Don't show again" keeps the hint away.
        [Fact]
        public void FullscreenHidesTheWindowWithTheHintAndAltEnterRestoresIt()
        {
            string[] game = null;
            try
            {
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    game = DebugGenericGame(run);
                    run.Driver.CallPage("gameEnterFullscreen", (object)null);
                    run.Do(() =>
                    {
                        Driver.Until(() => !OnUi(() => Form.Visible), "the window to hide");

                        Driver.Until(() => OnUi(() => Tooltip.BodyText.Text) == "Press ALT + ENTER to exit fullscreen", "the hint");
                        Assert.True(Form.HiddenForFullscreen);

                        AltEnter();
                        Driver.Until(() => OnUi(() => Form.Visible), "the window to come back");
                        Assert.False(Form.HiddenForFullscreen);
                        Assert.False(OnUi(() => Form.TopMost));
                        Assert.False(OnUi(() => Tooltip.Visible));

                        // Alt+Enter enters too; the user dismisses the hint for good.
                        AltEnter();
                        Driver.Until(() => Form.HiddenForFullscreen, "fullscreen again");
                        OnUi(() =>
                        {
                            var link = All(Tooltip).OfType<LinkLabel>().Single(l => l.Text == "Don't show again");
                            typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)
                                .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                            return true;
                        });
                        Assert.True(SingletonBase<FBSettings>.Instance.GetValue<bool>("DontShowFullscreenTipSetting"));
                        AltEnter();
                        Driver.Until(() => !Form.HiddenForFullscreen && OnUi(() => Form.Visible), "the window again");
                        OnUi(() => Tooltip.BodyText.Text = "");
                        AltEnter();
                        Driver.Until(() => Form.HiddenForFullscreen, "fullscreen a third time");
                        System.Threading.Thread.Sleep(500);
                        Assert.Equal("", OnUi(() => Tooltip.BodyText.Text));
                        SingletonBase<FBSettings>.Instance.SetValue("DontShowFullscreenTipSetting", false);
                    });
                }
            }
            finally { if (game != null) EndGame(game); }
        }
    
        // J30: the game gets /pn and, once logged in, its token; over the pipe its login runs the
        // dialog and is answered; its licence check asks the server for its purchases each time until
        // one is recorded.
        [Fact]
        public void GameLogsInOverThePipeAndItsLicenceFollowsThePurchases()
        {
            // The BITS stand-in keeps its jobs under LocalApplicationData: a folder of this test's own.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "alvevik-gameplay-" + Guid.NewGuid().ToString("N")));
            string[] game = null;
            try
            {
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    game = PlayGame(run, server, "7301", "premium1");
                    Assert.Equal("/pn", game[1]);
                    Assert.DoesNotContain("/access_token", game);
                    using (var pipe = new System.IO.Pipes.NamedPipeClientStream(".", game[2], System.IO.Pipes.PipeDirection.InOut))
                    {
                        pipe.Connect(10000);
                        var reader = new StreamReader(pipe);
                        var writer = new StreamWriter(pipe) { AutoFlush = true, NewLine = "\n" };
                        Func<string, Newtonsoft.Json.Linq.JObject> ask = line => { writer.WriteLine(line); return Newtonsoft.Json.Linq.JObject.Parse(reader.ReadLine()); };

                        Assert.False((bool)ask("{\"Type\":\"LicenseCheckRequest\"}")["HasLicense"]);

                        var login = System.Threading.Tasks.Task.Run(() => ask("{\"Type\":\"LoginRequest\",\"AppId\":\"7301\",\"Permissions\":\"email\"}"));
                        string opened = FinishDialog(run, "https://apps.facebook.com/7301/#access_token=TOKEN1&expires_in=3600");
                        Assert.Contains("/dialog/oauth?client_id=7301", opened);
                        Assert.True(login.Wait(10000));
                        Assert.Equal("LoginResponse", (string)login.Result["Type"]);
                        Assert.False((bool)login.Result["Cancelled"]);
                        Assert.Equal("TOKEN1", (string)login.Result["AccessToken"]);

                        Assert.False((bool)ask("{\"Type\":\"LicenseCheckRequest\"}")["HasLicense"]);
                        server.WaitFor("/7301/purchases", r => ((string)r["url"]).Contains("access_token=TOKEN1"));
                        using (var http = new System.Net.Http.HttpClient())
                            http.PostAsync(server.Url + "/_server/purchase", new System.Net.Http.FormUrlEncodedContent(new Dictionary<string, string>
                                { { "app_id", "7301" }, { "product_id", "premium1" } })).Wait();
                        Assert.True((bool)ask("{\"Type\":\"LicenseCheckRequest\"}")["HasLicense"]);

                        Assert.Contains("Unknown request type", (string)ask("{\"Type\":\"NoSuchRequest\"}")["Error"]);

                        // A feed share and an app request: their dialogs answer from the address the
                        // page ends on.
                        var share = System.Threading.Tasks.Task.Run(() => ask("{\"Type\":\"FeedShareRequest\",\"AppId\":\"7301\",\"Link\":\"https://example.org/\"}"));
                        Assert.Contains("/dialog/feed?", FinishDialog(run, "https://www.facebook.com/?post_id=77_88"));
                        Assert.True(share.Wait(10000));
                        Assert.Equal("77_88", (string)share.Result["PostId"]);
                        var invite = System.Threading.Tasks.Task.Run(() => ask("{\"Type\":\"AppRequestRequest\",\"AppId\":\"7301\",\"Message\":\"join\"}"));
                        Assert.Contains("/dialog/app_requests", FinishDialog(run, "https://www.facebook.com/?request=555&to%5B0%5D=1&to%5B1%5D=2"));
                        Assert.True(invite.Wait(10000));
                        Assert.Equal("555", (string)invite.Result["RequestObjectId"]);
                        Assert.Equal("1,2", (string)invite.Result["To"]);
                    }

                    // The next launch hands the game the token kept from its login.
                    EndGame(game);
                    System.Threading.Thread.Sleep(1000);
                    game = PlayGame(run, server, "7301", "premium1");
                    string token = game[Array.IndexOf(game, "/access_token") + 1];
                    Assert.Contains("TOKEN1", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(token)));
                }
            }
            finally
            {
                if (game != null) EndGame(game);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                try { Directory.Delete(Path.Combine(Games, "7301"), true); } catch (IOException) { }
                File.Delete(Path.Combine(Output, "server", "files", "gameplay-7301.zip"));
            }
        }
    }
}
