/*
 * A window with its own browser for the promotional page. GenLoadModal loads the promo page and
 * shows the window only once the page has loaded; a failed load leaves it hidden and reports false.
 * Like the feature panel, the browser stays on the promo endpoint: a link to a game page is handed
 * on through GameBasedRequestUrlHandling (the window then closes), and any other navigation is
 * refused.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace AlveVik
{
    public class PromoModal : Form
    {
        private const int ModalWidth = 800;
        private const int ModalHeight = 600;

        private ChromiumWebBrowser browser;

        public event EventHandler<StringEventArgs> GameBasedRequestUrlHandling;

        public PromoModal()
        {
            Text = "ValraRo";
            BackColor = ColorConstants.BackgroundDark;
            ClientSize = new Size(ModalWidth, ModalHeight);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;

            browser = new ChromiumWebBrowser(RequestHelper.PromoModalUrl)
            {
                Dock = DockStyle.Fill
            };

            var requestHandler = new WhitelistedEndpointsRequestHandler(RequestHelper.PromoModalUrl);
            requestHandler.GameBasedRequestUrlHandling += (sender, e) =>
            {
                GameBasedRequestUrlHandling?.Invoke(this, new StringEventArgs(e.Value));
                this.SafeBeginInvoke(Close);
            };
            browser.RequestHandler = requestHandler;
            browser.LifeSpanHandler = requestHandler;
            browser.BrowserSettings = new BrowserSettings()
            {
                BackgroundColor = (uint)ColorConstants.BackgroundDark.ToArgb(),
            };

            Controls.Add(browser);
        }

        /// <summary>
        /// Completes with true once the main frame has loaded (the window is then shown), or with
        /// false when the main frame fails to load.
        /// </summary>
        public async Task<bool> GenLoadModal()
        {
            var loadResult = new TaskCompletionSource<bool>();

            browser.LoadError += (sender, e) =>
            {
                if (e.Frame.IsMain)
                {
                    loadResult.TrySetResult(false);
                }
            };
            browser.FrameLoadEnd += (sender, e) =>
            {
                if (e.Frame.IsMain)
                {
                    loadResult.TrySetResult(true);
                }
            };

            // The browser loads its address once its window exists; creating the window here lets
            // the page load while the modal is still hidden.
            IntPtr browserHandle = browser.Handle;

            bool loaded = await loadResult.Task;
            if (loaded)
            {
                Show();
            }
            return loaded;
        }

        protected override void Dispose(bool disposing)
        {
            if (browser != null)
            {
                Controls.Remove(browser);
                browser.Dispose();
                browser = null;
            }

            base.Dispose(disposing);
        }
    }
}
