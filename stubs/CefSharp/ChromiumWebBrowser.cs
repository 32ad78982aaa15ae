// Stand-in for the CefSharp browser library (embedded Chromium): the WinForms browser control.
// It fetches and renders nothing. Load runs the program's handlers and raises the browser's events,
// in the browser's order, on the calling thread; an address given before the handle exists is loaded
// once it does. It paints the current address as text.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private readonly Browser browser;
        private string initialAddress;

        public ChromiumWebBrowser(string address)
        {
            Address = address;
            initialAddress = address;
            browser = new Browser(this);
        }

        public event EventHandler<LoadErrorEventArgs> LoadError;
        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler<AddressChangedEventArgs> AddressChanged;
        public event EventHandler<LoadingStateChangedEventArgs> LoadingStateChanged;
        public event EventHandler<IsBrowserInitializedChangedEventArgs> IsBrowserInitializedChanged;

        public string Address { get; private set; }
        public bool IsLoading { get; private set; }
        public bool IsBrowserInitialized { get; private set; }

        /// <summary>Every script given to ExecuteScriptAsync/EvaluateScriptAsync, in order (none is run).</summary>
        public List<string> ExecutedScripts { get; } = new List<string>();

        public JavascriptObjectRepository JavascriptObjectRepository { get; } = new JavascriptObjectRepository();
        IJavascriptObjectRepository IWebBrowser.JavascriptObjectRepository => JavascriptObjectRepository;

        public BrowserSettings BrowserSettings { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public ILifeSpanHandler LifeSpanHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public IDisplayHandler DisplayHandler { get; set; }
        public IFocusHandler FocusHandler { get; set; }
        public IKeyboardHandler KeyboardHandler { get; set; }
        public IJsDialogHandler JsDialogHandler { get; set; }

        public IBrowser GetBrowser()
        {
            return browser;
        }

        /// <summary>Server redirects (from URL, to URL) that Load follows, as the browser follows the
        /// server's answer; the stand-in fetches nothing, so a run names them.</summary>
        public static Dictionary<string, string> Redirects { get; } = new Dictionary<string, string>();

        public void Load(string url)
        {
            if (!IsBrowserInitialized)
            {
                // The browser is created with the control's handle; it then loads this address.
                Address = initialAddress = url;
                return;
            }

            initialAddress = null;
            if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, browser, browser.MainFrame, new Request(url), false))
            {
                return;
            }

            if (Redirects.TryGetValue(url, out string target))
            {
                url = target;
                if (RequestHandler != null && RequestHandler.OnBeforeBrowse(this, browser, browser.MainFrame, new Request(url), true))
                {
                    return;
                }
            }

            Address = url;
            var addressArgs = new AddressChangedEventArgs(url);
            AddressChanged?.Invoke(this, addressArgs);
            DisplayHandler?.OnAddressChanged(this, addressArgs);

            SetLoading(true);
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(browser.MainFrame));
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs(browser.MainFrame));
            SetLoading(false);

            if (IsHandleCreated && !InvokeRequired)
            {
                Invalidate();
            }
        }

        private void SetLoading(bool isLoading)
        {
            IsLoading = isLoading;
            LoadingStateChanged?.Invoke(this, new LoadingStateChangedEventArgs(isLoading));
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (IsBrowserInitialized)
            {
                return;
            }

            IsBrowserInitialized = true;
            LifeSpanHandler?.OnAfterCreated(this, browser);
            IsBrowserInitializedChanged?.Invoke(this, new IsBrowserInitializedChangedEventArgs(true));

            if (!string.IsNullOrEmpty(initialAddress))
            {
                // As the browser's, the first load ends after the handle's creation, not within it.
                BeginInvoke(new Action(() => { if (initialAddress != null) Load(initialAddress); }));
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, Address ?? string.Empty, Font, new Point(4, 4), ForeColor, TextFormatFlags.NoPrefix);
        }
    }
}
