using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using Xunit;
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // J17-J22: the page bridge and the browser's handlers, driven as the page and the browser do.
    // URLs the program hands to the default browser: under Mono, Process.Start(url) finds no
    // handler and throws, and the program falls back to starting "chrome" with the URL; a recording
    // chrome put first on PATH gets it, so no real host is opened.
    [Collection("program")]
    public class BridgeTests : IDisposable
    {
        static readonly string Opened = Path.Combine(Path.GetTempPath(), "alvevik-bridge-opened.txt");
        readonly LocalServer server = new LocalServer();
        readonly ProgramRun run;
        readonly BridgeAgent agent;

        public BridgeTests()
        {
            string bin = Path.Combine(Path.GetTempPath(), "alvevik-bridge-bin");
            Directory.CreateDirectory(bin);
            File.WriteAllText(Path.Combine(bin, "chrome"), "#!/bin/sh\necho \"$1\" >> '" + Opened + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + Path.Combine(bin, "chrome")).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(bin)) Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
            File.Delete(Opened);
            run = new ProgramRun(server);
            Driver.Until(() => run.Driver.Address != null, "the start URL");
            agent = run.Driver.OnUi(() => new BridgeAgent());
        }

        public void Dispose()
        {
            run.Dispose();
            server.Dispose();
        }

        static string[] OpenedUrls() => File.Exists(Opened) ? File.ReadAllLines(Opened) : new string[0];

        void WaitOpened(string url) => Driver.Until(() => OpenedUrls().Contains(url), "the default browser to get " + url);

        // J17: the whitelist, the page's additions, blacklist alternates, the link shim, the
        // ignore-once switch and mailto.
        [Fact]
        public void NavigationFollowsTheWhitelistAndThePage()
        {
            string home = run.Driver.Address;
            Assert.Equal(home, agent.Load("https://example.org/news"));
            WaitOpened("https://example.org/news");

            run.Driver.CallPage("whitelistOrBlacklistURLs", Data("https://example.org/news", "1", "https://www.facebook.com/gameroom/shop", "0"));
            Assert.Equal("https://example.org/news/today", agent.Load("https://example.org/news/today"));
            Assert.Equal("https://example.org/news/today", agent.Load("https://www.facebook.com/gameroom/shop/item"));
            WaitOpened("https://www.facebook.com/gameroom/shop/item");

            agent.Load("https://apps.facebook.com/messages/42");
            WaitOpened("https://www.facebook.com/messages/");
            Assert.DoesNotContain("https://apps.facebook.com/messages/42", OpenedUrls());

            agent.Load("https://l.facebook.com/l.php?u=https%3A%2F%2Fexample.net%2Fpage");
            WaitOpened("https://example.net/page");

            run.Driver.CallPage("activateIgnoreWhitelist");
            Assert.Equal("https://example.com/once", agent.Load("https://example.com/once"));
            Assert.Equal("https://example.com/once", agent.Load("https://example.com/twice"));

            Assert.True(agent.ProtocolExecution("mailto:someone@example.org"));
            Assert.False(agent.ProtocolExecution("ftp://example.org/file"));
        }

        // J17: popups, and whitelistPopup letting every popup and main-frame page through.
        [Fact]
        public void PopupsOpenInTheAppOrTheDefaultBrowser()
        {
            Assert.True(agent.Popup("https://example.org/pop", WindowOpenDisposition.NewPopup, out int height));
            WaitOpened("https://example.org/pop");
            Assert.True(agent.Popup("https://apps.facebook.com/42/", WindowOpenDisposition.NewPopup, out height));
            Assert.Equal("https://apps.facebook.com/42/", run.Driver.Address);
            Assert.True(agent.Popup("https://www.facebook.com/games/canvas/?app_id=77", WindowOpenDisposition.NewPopup, out height));
            Assert.Equal("https://apps.facebook.com/77/", run.Driver.Address);
            Assert.True(agent.Popup("https://www.facebook.com/l.php?u=" + Uri.EscapeDataString("https://apps.facebook.com/55/?q=a%26b"), WindowOpenDisposition.NewPopup, out height));
            Assert.Equal("https://apps.facebook.com/55/?q=a%26b", run.Driver.Address);
            Assert.False(agent.Popup("https://www.facebook.com/dialog/oauth?client_id=1", WindowOpenDisposition.NewPopup, out height));
            Assert.Equal(512, height);

            run.Driver.CallPage("whitelistPopup");
            Assert.False(agent.Popup("https://example.org/login", WindowOpenDisposition.NewPopup, out height));
            Assert.Equal("https://example.org/login", agent.Load("https://example.org/login"));
            run.Driver.CallPage("unWhitelistPopup");
            Assert.True(agent.Popup("https://example.org/again", WindowOpenDisposition.NewPopup, out height));
            WaitOpened("https://example.org/again");
        }

        // J17: an address the browser reaches without asking (a redirect) is checked again: behind the
        // redirect-crawl gate a link that redirects to a whitelisted page loads that page, and
        // activateIgnoreWhitelist lets one address pass.
        [Fact]
        public void AddressChangeGuardCrawlsRedirectsOrLeavesThePage()
        {
            string target = server.Url + "/files/picture.png";
            string shim = server.Url + "/l.php?u=" + Uri.EscapeDataString(target);
            run.Driver.CallPage("whitelistOrBlacklistURLs", Data(server.Url + "/files", "1"));

            run.Driver.CallPage("setGK", Data("gameroom_redirect_crawl", true));
            for (int i = 0; i < 3; i++)
            {
                agent.AddressChanged(shim);
                Assert.Equal(target, run.Driver.Address);
            }

            run.Driver.CallPage("activateIgnoreWhitelist");
            agent.AddressChanged("https://example.org/ignored");
            Assert.Equal(target, run.Driver.Address);
        }

        // J17: a main-frame load error is retried three times, then loaderror.html loads; a crashed
        // render process opens the crash page, naming the current game.
        [Fact]
        public void LoadErrorsRetryThenShowTheErrorPageAndCrashesShowTheCrashPage()
        {
            // The program whitelists the error page beside Application.ExecutablePath, which in a
            // ProgramRun is the test host's: the entry is made where the program is.
            run.Do(() => SingletonBase<WhitelistedUrls>.Instance.WhitelistUrl(FileHelper.LoadErrorPage));
            string url = "https://apps.facebook.com/42/";
            for (int i = 1; i <= 4; i++)
            {
                agent.LoadError(url);
                Assert.Equal(Math.Min(i, 3), agent.Loaded().Count(a => a == url));
            }
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loaderror.html"), run.Driver.Address);

            agent.RenderProcessTerminated();
            Assert.Equal("https://www.facebook.com/games/desktop/render_process_terminated/?type=render_crashed", run.Driver.Address);
            run.Driver.CallPage("setCurrentGameID", Data("app_id", "42", "app_name", "Pong"));
            agent.RenderProcessTerminated();
            Assert.Equal("https://www.facebook.com/games/desktop/render_process_terminated/?type=app_crashed&app_id=42", run.Driver.Address);
        }

        // J18: the page's controls, in a window reopened from the tray (each acts once).
        [Fact]
        public void PageControlsActOnTheWindow()
        {
            run.OnUi(() => Driver.Current.Form.Close());
            run.Driver.ClickTray("Open");
            agent.ShowSplash();
            run.Driver.CallPage("hideSplashScreen");
            Driver.Until(() => !agent.SplashVisible, "the splash to hide");

            float zoom = agent.Zoom;
            run.Driver.CallPage("zoom", Data("zoomIn", 1));
            Assert.Equal(zoom + 0.5f, agent.Zoom);

            run.Driver.CallPage("setCurrentGameID", Data("app_id", "42", "app_name", "Pong"));
            server.WaitFor("/games/desktop/create_session", r => ((string)r["body"]).Contains("app_id=42"));
            int Checks() => server.Requests().Count(r => ((string)r["url"]).Contains("/arcade/update/"));
            server.WaitFor("/arcade/update/");
            int checks = Checks();
            run.Driver.CallPage("forceUpdate");
            Driver.Until(() => Checks() > checks, "the forced update check");
            System.Threading.Thread.Sleep(500);
            Assert.Equal(checks + 1, Checks());
            Assert.Single(server.Requests(), r => ((string)r["url"]).Contains("/games/desktop/create_session"));

            run.Driver.CallPage("switchTier", "intern");
            Driver.Until(() => run.Driver.Address == "https://www.intern.facebook.com/gameroom?initialize=true", "the tier's home");
            Assert.EndsWith(", Tier: intern", agent.Title);
            Assert.Equal("https://www.intern.facebook.com/games/x", agent.Load("https://www.intern.facebook.com/games/x"));
            run.Driver.CallPage("switchToSandbox", "dev");
            Driver.Until(() => run.Driver.Address == "https://www.dev.sb.facebook.com/gameroom?initialize=true", "the sandbox's home");
            Assert.EndsWith(", Sandbox: dev", agent.Title);

            run.Driver.CallPage("getAboutDialogInfo", "function:about");
            Assert.Equal("[\"{\\\"arcadeVersion\\\":\\\"" + agent.Version + "\\\"}\"]", run.Driver.CallsOf("about").Single());

            run.Driver.CallPage("provideProfileInformation", Data("user_id", "7"));
            Assert.True(agent.AllowHideOnClose);
            run.Driver.CallPage("flashNotInstalled");
            Assert.False(agent.AllowHideOnClose);
        }

        // J19: the feature panels, the panel browser's endpoint rule and its bridge.
        [Fact]
        public void FeaturePanelsToggleAndTalkToTheirPage()
        {
            run.Driver.CallPage("openGamerChat", Data());
            Driver.Until(() => agent.Panel == "Chat True", "the chat panel");
            run.Driver.CallPage("openGamerChat", Data());
            Driver.Until(() => agent.Panel == "None False", "the chat panel to close");
            run.Driver.CallPage("openRecommendations", Data());
            Driver.Until(() => agent.Panel == "Recommendations True", "the recommendations panel");
            run.Driver.CallPage("openGoLivePanel", Data());
            Driver.Until(() => agent.Panel == "GoLive True", "the go-live panel");

            run.Driver.CallPage("initializeFeaturePanel", Data("url", "/games/desktop/panel/golive"));
            Assert.Equal("https://apps.facebook.com/games/desktop/panel/golive", agent.PanelAddress);
            run.Driver.CallPageOn("MelvaLixDesktopFeature", "provideFeaturePanelCallback", "function:feature");
            Assert.Equal("[\"{\\\"feature\\\":\\\"GoLive\\\"}\"]", run.Driver.CallsOf("feature").Single());

            string record = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OutputDuplication.log");
            File.Delete(record);
            File.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stream_stop"));
            run.Driver.CallPageOn("MelvaLixDesktopFeature", "goLive", "rtmp://live.example/rtmp/key42");
            Driver.Until(() => agent.Broadcasting, "the broadcast");
            Driver.Until(() => File.Exists(record) && File.ReadAllText(record).Contains("startLivestream rtmp://live.example/rtmp/key42"), "the stream");
            run.Driver.CallPageOn("MelvaLixDesktopFeature", "getIsBroadcastingLive", "function:live");
            Assert.Equal("[true]", run.Driver.CallsOf("live").Single());
            run.Driver.CallPageOn("MelvaLixDesktopFeature", "stopGoLive");
            Assert.False(agent.Broadcasting);
            Driver.Until(() => File.ReadAllLines(record).Last() == "stop", "the stream to stop");
            run.Driver.CallPageOn("MelvaLixDesktopFeature", "closeFeaturePanel");
            Driver.Until(() => agent.Panel == "None False", "the panel to close");

            // A game page asked for in the panel opens in the main browser, and that navigation
            // closes the panel.
            run.Driver.CallPage("openGamerChat", Data());
            Driver.Until(() => agent.Panel == "Chat True", "the chat panel");
            run.Driver.CallPage("initializeFeaturePanel", Data("url", "/4242/"));
            Assert.Equal("https://apps.facebook.com/games/desktop/panel/golive", agent.PanelAddress);
            Driver.Until(() => run.Driver.Address == "https://apps.facebook.com/4242/", "the game in the main browser");
            Driver.Until(() => agent.Panel == "None False", "navigation to close the panel");
            // So does a game page the panel opens as a popup; other popups are refused.
            Assert.True(agent.Popup("https://example.org/ad", WindowOpenDisposition.NewPopup, out _, "MelvaLixDesktopFeature"));
            Assert.True(agent.Popup("https://apps.facebook.com/4343/", WindowOpenDisposition.NewPopup, out _, "MelvaLixDesktopFeature"));
            Driver.Until(() => run.Driver.Address == "https://apps.facebook.com/4343/", "the popup's game in the main browser");
        }

        // J20: the page's update-panel, notification-tray and connection-error callbacks are called.
        [Fact]
        public void PageCallbacksAreCalled()
        {
            run.Driver.CallPage("provideUpdatePanelCallback", "function:update");
            run.Driver.CallPage("provideOpenNotifTrayCallback", "function:tray");
            run.Driver.CallPage("provideConnectionErrorCallback", "function:connection");

            agent.UpdateFound();
            Driver.Until(() => run.Driver.CallsOf("update").Length == 1, "the update panel callback");
            run.Driver.SendMessage(0x8000 + 3, 0);
            Assert.Single(run.Driver.CallsOf("tray"));
            string page = run.Driver.Address;
            agent.NetworkAvailable(false);
            agent.NetworkAvailable(true);
            Assert.Equal(new[] { "[true]", "[false]" }, run.Driver.CallsOf("connection"));
            Assert.Equal(page, run.Driver.Address);
        }

        // J22: beforeunload is confirmed, the context menu emptied, Esc leaves fullscreen, and HTML
        // fullscreen goes borderless with a tooltip behind its gate (without it the page is told to
        // leave fullscreen).
        [Fact]
        public void BrowserHandlersConfirmUnloadHideMenusAndHandleFullscreen()
        {
            Assert.Equal("True True", agent.BeforeUnload());
            Assert.True(agent.ContextMenuCleared());
            Assert.True(agent.PreKey(27));
            Assert.False(agent.PreKey(65));
            Assert.Equal("document.webkitExitFullscreen();", run.Driver.ExecutedScripts().Last());

            // (Maximising needs a window manager, which Xvfb lacks: the state stays Normal here.)
            agent.Fullscreen(true);
            Assert.Equal(2, run.Driver.ExecutedScripts().Count(s => s == "document.webkitExitFullscreen();"));
            Assert.EndsWith(" Sizable", agent.WindowState);

            run.Driver.CallPage("setGK", Data("gameroom_html_fullscreen", true));
            agent.Fullscreen(true);
            Driver.Until(() => agent.WindowState.EndsWith(" None"), "the window to go borderless");
            Driver.Until(() => agent.Tooltip == "Press ESC to Exit Fullscreen", "the tooltip");
            agent.Fullscreen(false);
            Driver.Until(() => agent.WindowState.EndsWith("Sizable"), "the border to return");
        }
    }

    // Lives in the program's domain: plays the browser's part on the main and panel browsers.
    public class BridgeAgent : MarshalByRefObject
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        readonly List<string> loaded = new List<string>();

        public BridgeAgent() { Main.AddressChanged += (s, e) => { lock (loaded) loaded.Add(e.Address); }; }

        public override object InitializeLifetimeService() => null;

        static MainForm Form => Driver.Current.Form;
        static ChromiumWebBrowser Browser(string bound) => Driver.Current.OnUi(() => All(Form).OfType<ChromiumWebBrowser>().First(b => b.JavascriptObjectRepository.IsBound(bound)));
        static ChromiumWebBrowser Main => Browser("MelvaLixDesktop");
        static object Field(object o, string name) => o.GetType().GetField(name, Any).GetValue(o);
        static void Raise(object o, Type type, string name, EventArgs e) => ((Delegate)type.GetField(name, Any).GetValue(o))?.DynamicInvoke(o, e);

        public string Load(string url) { Main.Load(url); return Main.Address; }
        public string[] Loaded() { lock (loaded) return loaded.ToArray(); }
        public bool ProtocolExecution(string url) => Main.RequestHandler.OnProtocolExecution(Main, Main.GetBrowser(), url);

        public bool Popup(string url, WindowOpenDisposition disposition, out int height, string bound = "MelvaLixDesktop") => Popup(Browser(bound), url, disposition, out height);

        public static bool Popup(ChromiumWebBrowser browser, string url, WindowOpenDisposition disposition, out int height)
        {
            var info = new WindowInfo();
            bool noJs = false;
            bool handled = browser.LifeSpanHandler.OnBeforePopup(browser, browser.GetBrowser(), browser.GetBrowser().MainFrame, url, "", disposition, true, null, info, null, ref noJs, out IWebBrowser created);
            height = info.Height;
            return handled;
        }

        // An address change the browser makes without OnBeforeBrowse (a server redirect).
        public void AddressChanged(string url) => Raise(Main, typeof(ChromiumWebBrowser), "AddressChanged", new AddressChangedEventArgs(url));

        public void LoadError(string url) => Raise(Main, typeof(ChromiumWebBrowser), "LoadError", new LoadErrorEventArgs(Main.GetBrowser().MainFrame, CefErrorCode.Failed, url));

        public void RenderProcessTerminated() => Main.RequestHandler.OnRenderProcessTerminated(Main, Main.GetBrowser(), CefTerminationStatus.ProcessCrashed);

        public void ShowSplash() => Driver.Current.OnUi(() => typeof(MainForm).GetMethod("ShowSplashScreen", Any).Invoke(Form, null));
        public bool SplashVisible => Driver.Current.OnUi(() => ((Control)Field(Form, "splashScreen")).Visible);
        public float Zoom => (float)Field(Main, "browserZoomLevel");
        public string Title => Driver.Current.OnUi(() => Form.Text);
        public string Version => typeof(MainForm).Assembly.GetName().Version.ToString();
        public bool AllowHideOnClose => MainForm.AllowHideOnClose;

        Control FeaturePanel => (Control)Field(Form, "featurePanel");
        public string Panel => Driver.Current.OnUi(() => FeaturePanel.GetType().GetProperty("CurrentOpenPanel").GetValue(FeaturePanel) + " " + FeaturePanel.Visible);
        public string PanelAddress => Browser("MelvaLixDesktopFeature").Address;
        public bool Broadcasting => (bool)FeaturePanel.GetType().GetProperty("IsBroadcastingLive").GetValue(FeaturePanel);

        public void UpdateFound()
        {
            Driver.Until(() => Field(Form, "updateManager") != null, "the update manager");
            Raise(Field(Form, "updateManager"), typeof(AlveVik.Arcade.AutoUpdate.UpdateManager), "UpdateAvailable", EventArgs.Empty);
        }
        public void NetworkAvailable(bool available) => Form.NetworkAvailabilityChanged(available);

        public string BeforeUnload()
        {
            var callback = new DialogCallback();
            bool handled = Main.JsDialogHandler.OnJSBeforeUnload(Main, Main.GetBrowser(), "Leave?", false, callback);
            return handled + " " + callback.Confirmed;
        }

        public bool ContextMenuCleared()
        {
            var model = new MenuModel();
            Main.MenuHandler.OnBeforeContextMenu(Main, Main.GetBrowser(), Main.GetBrowser().MainFrame, null, model);
            return model.Cleared;
        }

        public bool PreKey(int key)
        {
            bool shortcut = false;
            return Main.KeyboardHandler.OnPreKeyEvent(Main, Main.GetBrowser(), KeyType.RawKeyDown, key, key, CefEventFlags.None, false, ref shortcut);
        }

        // CEF calls the display handler on its UI thread, which runs a message loop; the form's
        // thread stands in for it.
        public void Fullscreen(bool on) => Driver.Current.OnUi(() => { Main.DisplayHandler.OnFullscreenModeChange(Main, Main.GetBrowser(), on); return true; });
        public string WindowState => Driver.Current.OnUi(() => Form.WindowState + " " + Form.FormBorderStyle);
        public string Tooltip => Driver.Current.OnUi(() => ((Lazy<TooltipWindow>)Field(Main.DisplayHandler, "tooltipWindow")).Value.BodyText.Text);

        class WindowInfo : IWindowInfo { public int Height { get; set; } }
        class MenuModel : IMenuModel { public bool Cleared; public bool Clear() => Cleared = true; }
        class DialogCallback : IJsDialogCallback { public bool Confirmed; public void Continue(bool success) => Confirmed = success; }
    }
}
