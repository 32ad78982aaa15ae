using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // Local and debug launches of a game file (J26) and the plug-in finding (J34).
    [Collection("program")]
    public class LaunchTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "alvevik-launch-" + Guid.NewGuid().ToString("N"));

        // The "game": records its arguments in ran.txt beside itself, then waits for a file "exit"
        // there and exits with the code it holds.
        const string GameSource = @"
using System; using System.IO; using System.Threading;
static class Game {
  static int Main(string[] args) {
    string dir = AppDomain.CurrentDomain.BaseDirectory, exit = Path.Combine(dir, ""exit"");
    File.AppendAllText(Path.Combine(dir, ""ran.txt""), string.Join("" "", args) + ""\n"");
    for (int i = 0; i < 600 && !File.Exists(exit); i++) Thread.Sleep(100);
    int code = File.Exists(exit) ? int.Parse(File.ReadAllText(exit)) : 0;
    File.Delete(exit);
    return code;
  }
}";

        public LaunchTests()
        {
            Directory.CreateDirectory(dir);
        }

        public void Dispose()
        {
            // A game still running ends by itself after a minute; its folder can go now.
            Directory.Delete(dir, true);
        }

        // Compiles the game, or with a file version a plug-in DLL for the platform (x86: a 32-bit DLL).
        static void Compile(string path, string fileVersion = null, string platform = "x86")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters
            {
                GenerateExecutable = fileVersion == null,
                OutputAssembly = path,
                CompilerOptions = "/platform:" + platform,
            }, fileVersion == null ? GameSource : $"[assembly: System.Reflection.AssemblyFileVersion(\"{fileVersion}\")] class Plugin {{}}");
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
        }

        string[] Ran()
        {
            string ran = Path.Combine(dir, "ran.txt");
            return File.Exists(ran) ? File.ReadAllLines(ran) : new string[0];
        }

        void Exit(int code) => File.WriteAllText(Path.Combine(dir, "exit"), code.ToString());

        // A launch link as a second copy sends it: one WM_ARCADESCHEME a character, then 94.
        static void SendLink(ProgramRun run, string link)
        {
            foreach (char c in link) run.Driver.SendMessage(NativeHelpers.WM_ARCADESCHEME, c);
            run.Driver.SendMessage(NativeHelpers.WM_ARCADESCHEME, 94);
        }

        // Answers the program's modal dialog titled so as its user would: types the file name (if
        // any) into the dialog's file-name box and presses the button.
        static void Answer(ProgramRun run, string title, string button, string file = null)
        {
            var domain = run.Domain;
            domain.SetData("title", title);
            domain.SetData("button", button);
            domain.SetData("file", file);
            run.Do(AnswerInDomain);
        }

        static void AnswerInDomain()
        {
            var data = AppDomain.CurrentDomain;
            Form dialog = null;
            Driver.Until(() => (dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == (string)data.GetData("title"))) != null,
                "the dialog " + data.GetData("title"));
            dialog.Invoke(new Action(() =>
            {
                var controls = All(dialog).ToList();
                if (data.GetData("file") != null)
                    controls.OfType<ComboBox>().Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = (string)data.GetData("file");
                dialog.BeginInvoke(new Action(() => controls.OfType<Button>().Single(b => b.Text.Replace("&", "") == (string)data.GetData("button")).PerformClick()));
            }));
        }

        // J26: the page's debug launches open a file dialog; the chosen file runs with the Unity
        // launcher (debugCampfire) or the generic one (debugGenericGameWithAppRequestIDs, with the
        // page's app request ids), and its exit is handled: a crash loads the crash page, a normal
        // exit home. A cancelled dialog launches nothing, nor does a launch_local link the server refuses.
        [Fact]
        public void DebugLaunchesRunTheChosenFileWithEachLauncher()
        {
            string game = Path.Combine(dir, "game.exe");
            Compile(game);
            using (var server = new LocalServer())
            using (var run = new ProgramRun(server))
            {
                Driver.Until(() => run.Driver.Address != null, "the start URL");
                string home = run.Driver.Address;
                run.Driver.CallPage("provideGameIsRunningCallback", "function:running");
                SendLink(run, "melvalix://launch_local/" + game);
                server.WaitFor("/can_user_use_local_launch");

                run.Driver.CallPage("debugCampfire");
                Answer(run, "Open", "Open", game);
                Driver.Until(() => Ran().Length == 1, "the game to start", 30000);
                Assert.Matches("^/pn \\S+ -parentHWND \\d+$", Ran()[0]);
                Exit(3);
                Driver.Until(() => run.Driver.Address.Contains("render_crashed"), "the crash page");

                run.Driver.CallPage("debugGenericGame");
                Answer(run, "Open", "Cancel");
                run.Driver.CallPage("debugGenericGameWithAppRequestIDs", new Dictionary<string, object> { { "appRequestIDs", "11,12" } });
                Answer(run, "Open", "Open", game);
                Driver.Until(() => Ran().Length == 2, "the game to start again", 30000);
                Assert.Matches("^-game /pn \\S+ /app_request_ids 11,12$", Ran()[1]);
                Assert.Equal(new[] { "[\"\",false]" }, run.Driver.CallsOf("running"));
                Exit(0);
                Driver.Until(() => run.Driver.Address == home, "home");
                Assert.Equal(2, Ran().Length);
                run.Do(() => AppDomain.CurrentDomain.SetData("confirm", Application.OpenForms.Cast<Form>().Any(f => f.Text == "Confirm File Launch")));
                Assert.False((bool)run.Domain.GetData("confirm"));
            }
        }

        // J26 launch_local: a link to a launch file (the game's relative path, then its arguments)
        // is checked with the server and confirmed with the user; "No" runs nothing, "Yes" runs the
        // game with the pipe and the file's arguments, and its crash loads the crash page. A link
        // the program is started with is run once the first page has loaded.
        [Fact]
        public void LocalLaunchLinkRunsTheConfirmedLaunchFile()
        {
            Compile(Path.Combine(dir, "bin", "game.exe"));
            string launch = Path.Combine(dir, "game.launch");
            File.WriteAllText(launch, "bin/game.exe --level 2");
            using (var server = new LocalServer("--local-launch"))
            using (var run = new ProgramRun(server))
            {
                Driver.Until(() => run.Driver.Address != null, "the start URL");
                SendLink(run, "melvalix://launch_local/" + launch);
                Answer(run, "Confirm File Launch", "No");
                SendLink(run, "melvalix://launch_local/" + launch);
                Answer(run, "Confirm File Launch", "Yes");
                string ran = Path.Combine(dir, "bin", "ran.txt");
                Driver.Until(() => File.Exists(ran), "the game to start", 30000);
                Assert.Matches("^/pn \\S+ --level 2 -parentHWND \\d+$", File.ReadAllLines(ran).Single());
                File.WriteAllText(Path.Combine(dir, "bin", "exit"), "4");
                Driver.Until(() => run.Driver.Address.Contains("render_crashed"), "the crash page");

                // A first copy started with the link (Main's arguments, then its window) runs it too.
                run.Domain.SetData("link", "melvalix://launch_local/" + launch);
                run.Do(() => { MainForm.ColdStart = true; AppDomain.CurrentDomain.SetData("cold", ShellTests.SecondLaunch("AlveVik.exe", (string)AppDomain.CurrentDomain.GetData("link"))); });
                Answer(run, "Confirm File Launch", "Yes");
                Driver.Until(() => File.ReadAllLines(ran).Length == 2, "the game to start at a cold start", 30000);
                File.WriteAllText(Path.Combine(dir, "bin", "exit"), "0");
                Driver.Until(() => !File.Exists(Path.Combine(dir, "bin", "exit")), "the game to end");
                run.OnUi(() => ((Form)AppDomain.CurrentDomain.GetData("cold")).Dispose());
            }
        }
    
        // J34: Chromium gets the Flash plug-in found beside Chrome (LocalApplicationData, Google\Chrome,
        // a version folder, PepperFlash: the 32-bit pepflashplayer*.dll, one folder deeper when the
        // one there is 64-bit), or with /debugflash the one in the system's Macromed\Flash. A
        // plugins/fenix*.dll must carry the maker's signature: an unsigned one is passed over.
        [Fact]
        public void FlashPluginFoundIsPassedToTheBrowserSettings()
        {
            string data = Path.Combine(dir, "data"), plugins = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "plugins");
            string debug = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "Macromed\\Flash");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            try
            {
                string pepper = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome", "61.0.3163.100", "PepperFlash");
                Compile(Path.Combine(pepper, "pepflashplayer.dll"), "31.0.0.1", "x64");
                Compile(Path.Combine(pepper, "32.0.0.101", "pepflashplayer.dll"), "32.0.0.101");
                Compile(Path.Combine(debug, "pepflashplayer64_33.dll"), "33.0.0.1");
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    Assert.Equal(Path.Combine(pepper, "32.0.0.101", "pepflashplayer.dll") + " 32.0.0.101", Flash(run, null));
                    Assert.Equal(Path.Combine(debug, "pepflashplayer64_33.dll") + " 33.0.0.1", Flash(run, "/debugflash"));
                    Compile(Path.Combine(plugins, "fenix40.0.0.1.dll"), "40.0.0.1");
                    Assert.Equal(Path.Combine(pepper, "32.0.0.101", "pepflashplayer.dll") + " 32.0.0.101", Flash(run, ""));
                }
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
                if (Directory.Exists(debug)) Directory.Delete(debug, true);
                if (Directory.Exists(plugins)) Directory.Delete(plugins, true);
            }
        }

        // The plug-in path and version in the settings given to Cef.Initialize ("path version"); with
        // an argument, after Program.InitializeCefSettings ran again with it on the command line.
        static string Flash(ProgramRun run, string argument)
        {
            run.Domain.SetData("argument", argument);
            run.Do(() =>
            {
                var domain = AppDomain.CurrentDomain;
                if (domain.GetData("argument") is string argument)
                {
                    ArgumentHelper.Initialize(new[] { "AlveVik.exe", argument });
                    typeof(MainForm).Assembly.GetType("AlveVik.Program").GetMethod("InitializeCefSettings", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                }
                var args = CefSharp.Cef.InitializedSettings.CefCommandLineArgs;
                domain.SetData("flash", args.TryGetValue("ppapi-flash-path", out string path) ? path + " " + args["ppapi-flash-version"] : "none");
            });
            return (string)run.Domain.GetData("flash");
        }
    }
}
