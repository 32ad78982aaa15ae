using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace AlveVik.Tests
{
    // AlveVik.exe started as its user starts it (its Main, in an application domain of this test
    // process whose base is the output folder), pointed at a LocalServer. The test drives it as its
    // host would, through the Driver, which lives in the program's domain.
    public sealed class ProgramRun : IDisposable
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static int runs;
        readonly AppDomain domain;
        readonly Thread main;

        public Driver Driver { get; }

        // The program's domain, for passing data in and out (SetData/GetData).
        public AppDomain Domain => domain;

        public ProgramRun(LocalServer server)
        {
            Environment.SetEnvironmentVariable("ALVEVIK_SERVER_URL", server.Url);
            // Mono's file dialog remembers the folder it last showed in ~/.mono/mwf_config; when that
            // folder has gone (an earlier run's deleted clone), its Open returns no file, so each run
            // starts without it.
            string mwfConfig = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), ".mono", "mwf_config");
            if (File.Exists(mwfConfig)) File.Delete(mwfConfig);
            domain = AppDomain.CreateDomain("AlveVik" + Interlocked.Increment(ref runs), null,
                new AppDomainSetup { ApplicationBase = Output, ConfigurationFile = Path.Combine(Output, "AlveVik.exe.config") });
            main = new Thread(() => domain.ExecuteAssembly(Path.Combine(Output, "AlveVik.exe")));
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            Driver = (Driver)domain.CreateInstanceAndUnwrap(typeof(Driver).Assembly.FullName, typeof(Driver).FullName);
            Driver.WaitForMainForm();
        }

        // Runs a static or non-capturing lambda in the program's domain (Driver.Current is there).
        public void Do(CrossAppDomainDelegate action) => domain.DoCallBack(action);

        // Runs such an action on the program's UI thread.
        public void OnUi(CrossAppDomainDelegate action)
        {
            domain.SetData("action", action);
            Do(() => Driver.Current.OnUi(() => { ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("action"))(); return true; }));
        }

        // Waits for the program's Main to return by itself.
        public bool WaitForExit(int milliseconds) => main.Join(milliseconds);

        // Ends the program the way its tray Exit does, and waits for its Main to return.
        public void Dispose()
        {
            if (!main.Join(0)) try { Driver.Exit(); } catch (AppDomainUnloadedException) { }
            main.Join(30000);
            // Mono may fail to stop a thread the program left in its domain; the unload then waits
            // for good, so it is given ten seconds.
            var unload = new Thread(() => { try { AppDomain.Unload(domain); } catch (CannotUnloadAppDomainException) { } }) { IsBackground = true };
            unload.Start();
            unload.Join(10000);
        }
    }

    // Runs inside the program's domain.
    public class Driver : MarshalByRefObject
    {
        public static Driver Current { get; private set; }

        public Driver() { Current = this; }

        public override object InitializeLifetimeService() => null;

        public MainForm Form => Application.OpenForms.OfType<MainForm>().First();

        public void WaitForMainForm()
        {
            Until(() => Application.OpenForms.OfType<MainForm>().Any(f => f.IsHandleCreated), "the main window");
        }

        public static void Until(Func<bool> condition, string what, int milliseconds = 15000)
        {
            for (int waited = 0; !condition(); waited += 50)
            {
                if (waited > milliseconds) throw new TimeoutException("waited for " + what);
                Thread.Sleep(50);
            }
        }

        public T OnUi<T>(Func<T> action) => (T)Form.Invoke(action);

        // The control and all the controls inside it.
        public static IEnumerable<Control> All(Control control) => new[] { control }.Concat(control.Controls.Cast<Control>().SelectMany(All));

        ChromiumWebBrowser Browser(string boundName) =>
            OnUi(() => All(Form).OfType<ChromiumWebBrowser>().FirstOrDefault(b => b.JavascriptObjectRepository.IsBound(boundName)));

        // The main browser's current address.
        public string Address => Browser("MelvaLixDesktop")?.Address;

        // Counts the main browser's loads from now on (reloads included).
        public void CountLoads() => OnUi(() => { Browser("MelvaLixDesktop").FrameLoadStart += (sender, e) => Interlocked.Increment(ref loads); return true; });

        int loads;
        public int Loads => loads;

        public string[] ExecutedScripts(string boundName = "MelvaLixDesktop") => OnUi(() => Browser(boundName).ExecutedScripts.ToArray());

        readonly Dictionary<string, Callback> callbacks = new Dictionary<string, Callback>();

        // What the page's function named so was called with, one JSON array a call.
        public string[] CallsOf(string callback)
        {
            lock (callbacks)
            {
                if (!callbacks.TryGetValue(callback, out Callback found)) return new string[0];
                lock (found.Calls) return found.Calls.Select(c => Newtonsoft.Json.JsonConvert.SerializeObject(c)).ToArray();
            }
        }

        // The page's data object for a bridge call: name, value, name, value...
        public static Dictionary<string, object> Data(params object[] pairs) =>
            Enumerable.Range(0, pairs.Length / 2).ToDictionary(i => (string)pairs[2 * i], i => pairs[2 * i + 1]);

        // Calls a method of a bound bridge object as the page does (off the UI thread). An argument
        // "function:name" reaches the program as a page function (see CallsOf).
        public object CallPage(string method, params object[] arguments) => CallPageOn("MelvaLixDesktop", method, arguments);

        public object CallPageOn(string boundName, string method, params object[] arguments)
        {
            object bound = Browser(boundName).JavascriptObjectRepository.GetBoundObject(boundName);
            arguments = arguments.Select(a => a is string s && s.StartsWith("function:") ? Function(s.Substring(9)) : a).ToArray();
            MethodInfo info = bound.GetType().GetMethods().Single(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            try
            {
                return info.Invoke(bound, arguments);
            }
            catch (TargetInvocationException e)
            {
                throw new Exception(e.InnerException.ToString());
            }
        }

        Callback Function(string name)
        {
            lock (callbacks)
            {
                if (!callbacks.ContainsKey(name)) callbacks[name] = new Callback();
                return callbacks[name];
            }
        }

        // Delivers a window message to MainForm's window procedure, as Windows does.
        public void SendMessage(int message, int wParam)
        {
            OnUi(() =>
            {
                Message m = Message.Create(Form.Handle, message, (IntPtr)wParam, IntPtr.Zero);
                typeof(MainForm).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { m });
                return true;
            });
        }

        // Clicks an item of the tray icon's menu ("Open", "Exit").
        public void ClickTray(string item) => OnUi(() =>
        {
            var tray = (NotifyIcon)typeof(MainForm).GetField("notifyIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
            tray.ContextMenu.MenuItems.Cast<MenuItem>().Single(i => i.Text == item).PerformClick();
            return true;
        });

        public void Exit() => ClickTray("Exit");
    }

    // A function handed to the program by the page; records its calls.
    class Callback : IJavascriptCallback
    {
        public readonly List<object[]> Calls = new List<object[]>();
        public bool CanExecute => true;
        public bool IsDisposed => false;

        public Task<JavascriptResponse> ExecuteAsync(params object[] parms)
        {
            lock (Calls) Calls.Add(parms);
            return Task.FromResult(new JavascriptResponse { Success = true });
        }

        public void Dispose() { }
    }
}
