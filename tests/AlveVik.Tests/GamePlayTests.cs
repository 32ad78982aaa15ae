using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace AlveVik.Tests
{
    // J27, J28, J30, J31: a running hosted game (a tiny program compiled here, which writes its
    // command line to args.txt beside itself and waits), driven as the page, Windows and the game would.
    [Collection("program")]
    public class GamePlayTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;

        static string CompileGame()
        {
            string dir = Path.Combine(Path.GetTempPath(), "alvevik-game-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters(new[] { "System.dll" }) { OutputAssembly = Path.Combine(dir, "game.exe"), GenerateExecutable = true },
                "class Game { static void Main(string[] a) { System.IO.File.WriteAllText(\"args.txt\", " +
                "System.Diagnostics.Process.GetCurrentProcess().Id + \" \" + string.Join(\" \", a)); System.Threading.Thread.Sleep(90000); } }");
            Assert.False(result.Errors.HasErrors);
            return dir;
        }

        // The game's command line, once it has started (its pid first); the file is taken away.
        static string[] WaitForGame(string dir)
        {
            string file = Path.Combine(dir, "args.txt");
            Driver.Until(() => File.Exists(file) && File.ReadAllText(file).Length > 0, "the game", 30000);
            string[] args = File.ReadAllText(file).Split(' ');
            File.Delete(file);
            return args;
        }

        static void EndGame(string[] args)
        {
            try { Process.GetProcessById(int.Parse(args[0])).Kill(); } catch (ArgumentException) { }
        }

        static AppDomain Domain(ProgramRun run) =>
            (AppDomain)typeof(ProgramRun).GetField("domain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(run);

        static T Get<T>(ProgramRun run, string key) => (T)Domain(run).GetData(key);

        // Inside the program's domain.
        static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));
        static MainForm Form => Driver.Current.Form;
        static GameEngineManager Engine => All(Form).OfType<MainView>().First().GameEngine.Value;
        static T OnUi<T>(Func<T> f) => Driver.Current.OnUi(f);
        static string Arg(string key) => (string)AppDomain.CurrentDomain.GetData(key);
        static void Put(string key, object value) => AppDomain.CurrentDomain.SetData(key, value);
        static void L(string m) => File.AppendAllText("/tmp/gp.log", DateTime.Now.ToString("HH:mm:ss.fff ") + m + "\n");

        // The page's debugGenericGame: the user picks the game in the file dialog.
        static string[] DebugGenericGame(ProgramRun run)
        {
            string dir = CompileGame();
            run.Driver.CallPage("debugGenericGame");
            Domain(run).SetData("exe", Path.Combine(dir, "game.exe"));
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
    }
}
