/*
 * Wraps the embedded Chromium browser with app defaults, a JavaScript bridge, DPI-based zoom and
 * retries of failed main-frame loads. Instances come only from Create, which installs one handler
 * object for several browser roles, subscribes the load events and registers the bridge.
 * OnLoadError and OnFrameLoadEnd share a retry counter and an error flag, so consecutive failures
 * are retried a limited number of times before the error page is shown.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace AlveVik
{
    sealed class ManagedChromeBrowser : ChromiumWebBrowser
    {
        public event EventHandler<LoadErrorEventArgs> LoadErrorRetryFailed;
        public event EventHandler FrameLoadEndCompleted;
        public event EventHandler<StringEventArgs> BrowserCrashed;

        private const int MaxBrowserLoadRetry = 3;
        private const float ZoomDefaultDpi = 96f;
        private const float ZoomScale = 24f;

        private JSBridgeManager jsBridge;
        private bool loadErrorOccurred;
        private int currentBrowserLoadRetry;
        private float browserZoomLevel;

        /// <summary>
        /// Crashes reported by the request handler are re-raised as BrowserCrashed with this
        /// browser as sender.
        /// </summary>
        private ManagedChromeBrowser(string address) : base(address)
        {
            this.Dock = DockStyle.Fill;
            this.RequestHandler = new RequestHandler();
            this.BrowserSettings = new BrowserSettings() { BackgroundColor = (uint)ColorConstants.BackgroundDark.ToArgb() };
            (this.RequestHandler as RequestHandler).RequestCrashed += (sender, e) => BrowserCrashed?.Invoke(this, e);
        }

        public static ManagedChromeBrowser Create(string startUrl, JSBridgeManager jsBridge)
        {
            ManagedChromeBrowser browser = new ManagedChromeBrowser(startUrl);

            MelvaLixHandler melvalix = new MelvaLixHandler();
            browser.LifeSpanHandler = melvalix;
            browser.MenuHandler = melvalix;
            browser.DisplayHandler = melvalix;
            browser.FocusHandler = melvalix;
            browser.KeyboardHandler = melvalix;

            browser.LoadError += browser.OnLoadError;
            browser.FrameLoadStart += browser.OnFrameLoadStart;
            browser.FrameLoadEnd += browser.OnFrameLoadEnd;

            browser.jsBridge = jsBridge;
            browser.JavascriptObjectRepository.Register("MelvaLixDesktop", browser.jsBridge, true, BindingOptions.DefaultBinder);
            // When page script resolves the MelvaLixDesktop name, the same bridge is registered on
            // the repository passed with that request.
            browser.JavascriptObjectRepository.ResolveObject += (sender, e) =>
            {
                IJavascriptObjectRepository repo = e.ObjectRepository;
                if (e.ObjectName == "MelvaLixDesktop")
                {
                    repo.Register("MelvaLixDesktop", browser.jsBridge, true, BindingOptions.DefaultBinder);
                }
            };

            browser.Margin = new Padding(0);

            return browser;
        }

        /// <summary>
        /// Each step moves the level by half a unit: from 2, a direction of 1 gives 2.5 and -1
        /// gives 1.5.
        /// </summary>
        public void Zoom(int zoomDirection)
        {
            browserZoomLevel += 0.5f * zoomDirection;
            this.SetZoomLevel(browserZoomLevel);
        }

        #region Loading
        /// <summary>
        /// The request is dropped when the control is disposed or has no handle. Before
        /// initialization, each call adds a one-shot handler that removes itself and loads its URL
        /// once initialization reports true.
        /// </summary>
        public void LoadBrowserPage(string url)
        {
            if (IsDisposed || !IsHandleCreated)
            {
                return;
            }

            if (IsBrowserInitialized)
            {
                Load(url);
            }
            else
            {
                EventHandler<IsBrowserInitializedChangedEventArgs> handler = null;
                handler = (object sender, IsBrowserInitializedChangedEventArgs e) =>
                {
                    if (!e.IsBrowserInitialized)
                    {
                        return;
                    }

                    this.IsBrowserInitializedChanged -= handler;
                    this.Load(url);
                };
                IsBrowserInitializedChanged += handler;
            }
        }

        public void LoadErrorPage()
        {
            try
            {
                this.LoadHtml(File.ReadAllText(FileHelper.LoadErrorPage), FileHelper.LoadErrorPage);
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
        }

        /// <summary>
        /// Every main-frame load start recomputes the level from screen DPI, which discards earlier
        /// Zoom steps: at 144 DPI the level is (144 - 96) / 24 = 2, and at 96 DPI it is 0.
        /// </summary>
        private void OnFrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            if (e.Frame.IsMain && IsBrowserInitialized)
            {
                using (Graphics graphics = CreateGraphics())
                {
                    browserZoomLevel = (graphics.DpiX - ZoomDefaultDpi) / ZoomScale;
                }
                this.SetZoomLevel(browserZoomLevel);
            }
        }

        /// <summary>
        /// A load that ends without an error resets the retry count. One that ends after an error
        /// keeps the count and only clears the flag, so failures in a row keep adding up.
        /// </summary>
        private void OnFrameLoadEnd(object sender, FrameLoadEndEventArgs e)
        {
            if (e.Frame.IsMain)
            {
                if (!loadErrorOccurred)
                {
                    currentBrowserLoadRetry = 0;
                }
                loadErrorOccurred = false;
                FrameLoadEndCompleted?.Invoke(this, EventArgs.Empty);
            }
        }

        private void OnLoadError(object sender, LoadErrorEventArgs loadErrorArgs)
        {
            if (loadErrorArgs.ErrorCode == CefErrorCode.Aborted ||  // ignore aborted loads that can happen when page removed from history
                       !loadErrorArgs.Frame.IsMain)
            {
                return;
            }
            // With a limit of 3, the first three failures in a row each wait 100 ms and reload the
            // failed URL; the fourth shows the error page and raises LoadErrorRetryFailed.
            loadErrorOccurred = true;

            if (currentBrowserLoadRetry < MaxBrowserLoadRetry)
            {
                currentBrowserLoadRetry++;
                Thread.Sleep(100);
                LoadBrowserPage(loadErrorArgs.FailedUrl);
            }
            else
            {
                LoadErrorPage();
                LoadErrorRetryFailed?.Invoke(this, loadErrorArgs);
            }
        }
        #endregion
    }
}
