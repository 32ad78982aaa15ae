/*
 * Hosts an embedded Chromium browser inside a WinForms panel and shows one feature view at a time
 * (recommendations, chat or go-live), sizing the panel differently for each. Initialize must run
 * before anything else: it creates the browser, sends its requests through a whitelisting handler,
 * and registers a bridge object that page script calls back into. ToggleFeaturePanel first tells
 * the page which panel is loading, then closes or switches panels and resizes from the dimensions
 * stored earlier by SetParentSize. It raises ResizeTriggered so the host can lay out again. GoLive
 * and StopGoLive hand the stream to LGSProcHelper and track IsBroadcastingLive.
 */
using CefSharp;
using CefSharp.WinForms;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlveVik
{
    class FeaturePanel : Panel
    {
        /// <summary>
        /// None means the panel is hidden; ToggleFeaturePanel compares against this value to decide
        /// between closing the current panel and switching to another one.
        /// </summary>
        public FeaturePanels CurrentOpenPanel { get; set; }
        /// <summary>
        /// Holds the DPI-scaled width while Chat or GoLive is open and 0 after HideFeaturePanel;
        /// opening Recommendations leaves it at the 0 set by the preceding hide.
        /// </summary>
        public int CurrentChatPanelWidth { get; set; }

        /// <summary>
        /// Set only by GoLive, from the result of starting the helper, and by StopGoLive; if GoLive
        /// throws, the previous value stays.
        /// </summary>
        public bool IsBroadcastingLive { get; protected set; }

        //The original height of the recommendation panel
        private const int RecommendationsPanelHeight = 370;
        /// <summary>
        /// Unscaled pixel sizes that ResizeFeaturePanel divides by panelDpiScale, so at scale 1.5
        /// the chat width 270 becomes 180.
        /// </summary>
        private const int GoLivePanelWidth = 300;
        private const int ChatPanelWidth = 270;

        /// <summary>
        /// locationY, tableWidth and tableHeight are written by SetParentSize and read only in
        /// ResizeFeaturePanel, which also overwrites locationY with its DPI-divided value.
        /// </summary>
        private int locationY;
        private int tableWidth;
        private int tableHeight;
        private ChromiumWebBrowser browser;

        /// <summary>
        /// Captured once in Initialize and not refreshed afterwards.
        /// </summary>
        private float panelDpiScale;

        /// <summary>
        /// Re-raised from the request handler's event, with this panel as sender and the handler's
        /// string wrapped in a new StringEventArgs.
        /// </summary>
        public event EventHandler<StringEventArgs> GameBasedRequestUrlHandling;
        public event EventHandler ResizeTriggered;

        JSFeatureBridgeManager jsFeatureBridge;
        FeaturesJSBridgeManager featureJSBridgeManager;

        public void Initialize(FeaturesJSBridgeManager featureJSBridgeManager)
        {
            this.featureJSBridgeManager = featureJSBridgeManager;

            // Toggles from the bridge manager go through SafeBeginInvoke and pass resizeGamePanels
            // true, so the host receives ResizeTriggered once the panel opens.
            this.featureJSBridgeManager.FeaturePanelsToggled += (sender, e) =>
            {
                this.SafeBeginInvoke(() =>
                {
                    ToggleFeaturePanel(e.FeaturePanel, true);
                });
            };

            // Unlike the toggle handler, a refresh calls RefreshFeaturePanel directly, without
            // SafeBeginInvoke.
            this.featureJSBridgeManager.FeaturePanelRefreshed += (sender, e) =>
            {
                RefreshFeaturePanel(e.Value);
            };

            panelDpiScale = DPIHelper.GetDPIScale(this);
            
            // A MaximumSize height of 0 means no height limit in WinForms, so only the width is
            // capped until a panel is chosen.
            this.Width = ChatPanelWidth;
            this.MaximumSize = new Size(ChatPanelWidth, 0);
            // Starts with an empty address; actual content arrives through RefreshFeaturePanel.
            browser = new ChromiumWebBrowser("");

            // The same handler instance acts as both RequestHandler and LifeSpanHandler.
            var requestHandler = new WhitelistedEndpointsRequestHandler(RequestHelper.FeaturePanelUrl);
            requestHandler.GameBasedRequestUrlHandling += (sender, e) => GameBasedRequestUrlHandling?.Invoke(this, new StringEventArgs(e.Value));
            browser.RequestHandler = requestHandler;
            browser.LifeSpanHandler = requestHandler;
            browser.BrowserSettings = new BrowserSettings()
            {
                BackgroundColor = (uint)ColorConstants.BackgroundDark.ToArgb(),
            };

            this.CurrentOpenPanel = FeaturePanels.None;

            jsFeatureBridge = new JSFeatureBridgeManager(this);
            //* Register JS bridge callback within FeaturePanel
            //  * This makes the 'MelvaLixDesktopFeature' object available to all frames within FeaturePanel
            //  * This object's members (as well as their member functions/properties and their subsequent calls) are also available to all frames within FeaturePanel
            //  * For example 'MelvaLixDesktopFeature.closeFeaturePanel()' in JS will make a call to the C# function named 'closeFeaturePanel' in JSFeatureBridgeManager
            //  * Function calls work asynchronously, so setting or getting properties from these objects is not recommended as they may be null
            browser.JavascriptObjectRepository.Register("MelvaLixDesktopFeature", jsFeatureBridge, true);

            //Make sure our object gets re-registered when removed (i.e redirecting to different URL / hard refresh)
            browser.JavascriptObjectRepository.ResolveObject += (sender, e) =>
            {
                var repo = e.ObjectRepository;
                // Only the bridge's own name is re-registered; requests for other object names are
                // ignored.
                if (e.ObjectName == "MelvaLixDesktopFeature")
                {
                    repo.Register("MelvaLixDesktopFeature", jsFeatureBridge, true);
                }
            };

            this.Controls.Add(browser);
        }

        /// <summary>
        /// The control's Hide is queued through SafeBeginInvoke, while the width reset, the state
        /// reset and the ResizeTriggered event all happen immediately on the calling thread.
        /// </summary>
        public void HideFeaturePanel()
        {
            CurrentChatPanelWidth = 0;
            this.SafeBeginInvoke(() => Hide());
            this.CurrentOpenPanel = FeaturePanels.None;
            TriggerResize();
        }

        /// <summary>
        /// Only stores the values; they take effect the next time ToggleFeaturePanel opens a panel
        /// and calls ResizeFeaturePanel.
        /// </summary>
        public void SetParentSize(int locationY, int tableWidth, int tableHeight)
        {
            this.locationY = locationY;
            this.tableWidth = tableWidth;
            this.tableHeight = tableHeight;
        }

        /// <summary>
        /// The bridge split the original address at "/rtmp/", so url + streamKey rebuilds the full
        /// stream address passed to the helper; failures are logged instead of thrown.
        /// </summary>
        public void GoLive(string url, string streamKey)
        {
            try
            {
                IsBroadcastingLive = LGSProcHelper.StartLGSProc(url + streamKey, GameEnvironment.CurrentGameId);
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.LogException(ex, true, false);
            }
        }


        /// <summary>
        /// CloseLGSProc blocks this caller for at least three seconds whenever a helper process
        /// exists.
        /// </summary>
        public void StopGoLive()
        {
            LGSProcHelper.CloseLGSProc(null, null);
            IsBroadcastingLive = false;
        }

        /// <summary>
        /// The old page's callback is disposed before loading, so the new page must supply its own
        /// through provideFeaturePanelCallback; after Dispose the browser is null and the load is
        /// skipped.
        /// </summary>
        public void RefreshFeaturePanel(string url)
        {
            // Removing Feature Panel callback registered previously via the last URL 
            jsFeatureBridge.removeFeaturePanelCallback();

            string FinalUrl = RequestHelper.BuildPanelUrl(url);
            browser?.Load(FinalUrl);
        }

        public void CloseFeaturePanel()
        {
            HideFeaturePanel();
        }

        /// <summary>
        /// The page is notified with the requested panel even when that request closes it. With
        /// Chat open, toggling Chat just hides; toggling GoLive hides first (raising
        /// ResizeTriggered), then sets GoLive, resizes and shows.
        /// </summary>
        public void ToggleFeaturePanel(FeaturePanels panel, bool resizeGamePanels = false)
        {
            // Executing Feature Panel callback, so JS side knows which panel we are loading for sizes and configs. 
            jsFeatureBridge.callFeaturePanelCallback(panel.ToString());
            if (CurrentOpenPanel == panel)
            {
                HideFeaturePanel();
                return;
            }

            if (CurrentOpenPanel != FeaturePanels.None)
            {
                HideFeaturePanel();
            }

            CurrentOpenPanel = panel;

            ResizeFeaturePanel();

            Show();
            BringToFront();

            if (resizeGamePanels)
            {
                TriggerResize();
            }
        }

        /// <summary>
        /// The browser is removed from Controls before it is disposed, and then nulled so that
        /// RefreshFeaturePanel does nothing afterwards.
        /// </summary>
        protected override void Dispose(Boolean disposing)
        {
            if (this.browser != null)
            {
                Controls.Remove(this.browser);
                if (this.browser != null)
                    this.browser.Dispose();
                this.browser = null;
            }

            base.Dispose(disposing);
        }

        private void TriggerResize()
        {
            ResizeTriggered?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Example for GoLive at scale 1.25 with locationY 100 and tableHeight 600: width 300/1.25
        /// = 240, locationY becomes 80, height 600 - 80 = 520. That branch reads a fresh DPI scale
        /// for the offset but uses the stored scale for the width. Chat instead docks Fill with its
        /// width capped by MaximumSize.
        /// </summary>
        private void ResizeFeaturePanel()
        {
            if (CurrentOpenPanel == FeaturePanels.Recommendations)
            {
                var width = tableWidth;
                locationY = (int)(locationY / panelDpiScale);
                var height = (int)(RecommendationsPanelHeight / panelDpiScale);

                this.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
                this.MaximumSize = new Size(0, height);
                this.Size = new Size(width, height);
                this.Location = new Point(0, locationY);
            }
            else if (CurrentOpenPanel == FeaturePanels.Chat)
            {
                var width = (int)(ChatPanelWidth / panelDpiScale);
                CurrentChatPanelWidth = width;
                this.Size = new Size(width, tableHeight);
                this.MaximumSize = new Size(width, 0);
                this.Dock = DockStyle.Fill;
                this.Location = new Point(0, 0);
            }
            else if(CurrentOpenPanel == FeaturePanels.GoLive)
            {
                var width = (int)(GoLivePanelWidth / panelDpiScale);
                var scale = DPIHelper.GetDPIScale(this);

                this.locationY = (int)(locationY / scale);
                var height = tableHeight - locationY;

                CurrentChatPanelWidth = width;
                this.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
                this.MaximumSize = new Size(width, height);
                this.Location = new Point(0, this.locationY);
                this.Size = new Size(width, height);
            }
        }
    }

    /// <summary>
    /// Carries the panel named in a toggle request; the bridge manager's FeaturePanelsToggled
    /// handler reads it as e.FeaturePanel.
    /// </summary>
    public class FeaturePanelEventArgs : EventArgs
    {
        public FeaturePanelEventArgs(FeaturePanels feature)
        {
            FeaturePanel = feature;
        }

        public FeaturePanels FeaturePanel { get; }
    }
}
