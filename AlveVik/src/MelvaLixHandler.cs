/*
 * Plugs into the embedded CefSharp browser to control popups, context menus, fullscreen, focus and
 * keys. Popup requests are filtered through the whitelist singleton: allowed targets are loaded
 * into the current browser, rewritten to a canvas URL or shown as a dialog-sized popup, and all
 * others open in the default system browser. Page fullscreen requests follow a gate flag: either
 * the hosting form becomes a borderless maximized window with an ESC hint in a shared tooltip, or
 * HTML fullscreen is left at once and the form is only maximized. ESC pressed in the page always
 * runs the exit-fullscreen script, and the context menu is emptied.
 */
using System;
using System.Windows.Forms;
using CefSharp;

namespace AlveVik
{
    internal class MelvaLixHandler : ILifeSpanHandler,
        IContextMenuHandler, IDisplayHandler, IFocusHandler, IKeyboardHandler
    {

        /// <summary>
        /// Created on the first fullscreen change and reused afterwards, so ESC handlers attach to
        /// one window.
        /// </summary>
        private readonly Lazy<TooltipWindow> tooltipWindow = new Lazy<TooltipWindow>();
        // The tooltip's ESC handler of the last fullscreen entry, replaced at the next one.
        private EventHandler exitFullscreenOnEscape;

        const int DialogWindowHeight = 512;
        const string HtmlFullscreenGK = "gameroom_html_fullscreen";
        const string RedirectCrawl = "gameroom_redirect_crawl";
        const string JSExitFullscreenScript = @"document.webkitExitFullscreen();";

        /// <summary>
        /// Static, so it applies to every browser using this handler; when set, popup and
        /// new-foreground-tab requests skip the whitelist and open as CEF popups.
        /// </summary>
        public static bool whitelistPopup { get; set; }

        #region ILifeSpanHandler Members

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // Returning true cancels CEF's popup and false lets CEF create it; every branch that
            // loads a URL itself returns true so no extra window appears.
            newBrowser = null;

            // disabling pop-ups completely breaks us
            if (whitelistPopup)
            {
                if(targetDisposition == WindowOpenDisposition.NewPopup
                || targetDisposition == WindowOpenDisposition.NewForegroundTab)
                {
                    return false;
                }
            }

            // if the url is whitelisted
            if (SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(targetUrl))
            {
                var url = new Uri(targetUrl, UriKind.Absolute);

                // link shim
                if (UriHelper.IsLinkShim(url))
                {
                    var redirect = UriHelper.GetRedirectForShimUri(url);

                    // if redirect URL also whitelisted, return it
                    if (SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(redirect.ToString()))
                    {
                        browserControl.Load(redirect.ToString());
                        return true;
                    }

                    if (SingletonBase<GKManager>.Instance.GetGK(RedirectCrawl))
                    {
                        // attempt to follow redirects
                        string finalUrl = UriHelper.FollowRedirectLink(redirect);
                        if (SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(finalUrl))
                        {
                            browserControl.Load(finalUrl);
                            return true;
                        }
                    }
                }

                // App pages replace the current page rather than opening a window.
                if (url.Host.Equals("apps.facebook.com"))
                {
                    browserControl.Load(targetUrl);
                    return true;
                }

                if (url.Host.Equals("www.facebook.com")
                    && url.LocalPath.StartsWith("/games"))
                {
                    // legacy URLs
                    string appId;
                    // The app_id query value, when present, selects the canvas URL; otherwise the
                    // last path segment is taken as the id.
                    UriHelper.GetUrlParamsFromQuery(url.ToString()).TryGetValue("app_id", out appId);

                    if (string.IsNullOrEmpty(appId))
                    {
                        // www.facebook.com/games/{mobile|arcade}canvas/?gid=NNNNNNNNNNNNNNN

                        var segments = url.Segments;
                        var maybeId = segments[segments.Length - 1];
                        appId = maybeId;
                        browserControl.Load(RequestHelper.GetCanvasUrl(maybeId, true));
                    }
                    else
                    {
                        // canvas apps: www.facebook.com/games/canvas/?app_id=NNNNNNNNNNNNNNN
                        // mobile apps: www.facebook.com/games/mobilecanvas/?app_id=NNNNNNNNNNNNNNN
                    }

                    browserControl.Load(RequestHelper.GetCanvasUrl(appId, true));
                    return true;
                }
                // Any other whitelisted URL opens as a popup with its height forced to 512 pixels.
                windowInfo.Height = DialogWindowHeight;
                return false;
            }

            // if the url was not allow-listed
            RequestHelper.LaunchUrlInDefaultBrowser(targetUrl);
            return true;
        }

        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
            // noop
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return false;
        }

        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
            // noop
        }
        #endregion

        #region IContextMenuHandler Members

        void IContextMenuHandler.OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            // Emptying the model means right-click shows no context menu.
            model.Clear();
        }

        bool IContextMenuHandler.OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags)
        {
            return false;
        }

        void IContextMenuHandler.OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame)
        {
        }

        bool IContextMenuHandler.RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback)
        {
            return false;
        }
        #endregion

        #region IDisplayHandler Members

        void IDisplayHandler.OnAddressChanged(IWebBrowser browserControl, AddressChangedEventArgs addressChangedArgs)
        {
        }

        void IDisplayHandler.OnTitleChanged(IWebBrowser browserControl, TitleChangedEventArgs titleChangedArgs)
        {
        }

        void IDisplayHandler.OnFaviconUrlChange(IWebBrowser browserControl, IBrowser browser, System.Collections.Generic.IList<string> urls)
        {
        }

        void IDisplayHandler.OnFullscreenModeChange(IWebBrowser browserControl, IBrowser browser, bool fullscreen)
        {
            // Reading Value creates the tooltip window on first use, before either branch needs
            // it.
            TooltipWindow tooltip = tooltipWindow.Value;
            if (SingletonBase<GKManager>.Instance.GetGK(HtmlFullscreenGK))
            {
                // The browser is cast to a WinForms control to find its hosting form; CEF calls
                // this off the UI thread, so each form change below is marshalled with
                // BeginInvoke.
                Form parentForm = ((Control)browserControl).Parent?.FindForm();

                if (parentForm != null)
                {
                    if (fullscreen)
                    {
                        parentForm.BeginInvoke(new Action(() =>
                        {
                            // Going through Normal makes the maximize apply again after the border
                            // is removed.
                            parentForm.WindowState = FormWindowState.Normal;
                            parentForm.FormBorderStyle = FormBorderStyle.None;
                            parentForm.WindowState = FormWindowState.Maximized;
                            // The previous entry's handler is removed before the new one is added,
                            // so one ESC press runs the exit script once, for the current browser.
                            tooltip.OnEscape -= exitFullscreenOnEscape;
                            exitFullscreenOnEscape = (sender, e) => browserControl.ExecuteScriptAsync(JSExitFullscreenScript);
                            tooltip.OnEscape += exitFullscreenOnEscape;
                            tooltip.BeginInvoke(new Action(() =>
                            {
                                tooltip.RenderNotification("Press ESC to Exit Fullscreen");
                                // The hint is rendered in English first and then replaced by its
                                // translation, possibly later when translations arrive.
                                SingletonBase<FBTManager>.Instance.FBT(tooltip.BodyText.Text, translated => tooltip.BodyText.Text = translated);
                            }));
                        }));
                    }
                    else
                    {
                        parentForm.BeginInvoke(new Action(() =>
                        {
                            // Only the border is restored; the window state set on entry is left
                            // as it is.
                            parentForm.FormBorderStyle = FormBorderStyle.Sizable;
                            tooltip.BeginInvoke(new Action(() => tooltip.StopTooltipDisplay()));
                        }));
                    }
                }
            }
            else
            {
                try
                {
                    if (fullscreen)
                    {
                        // kind of a hack.. CEF will intercept this and do appropriate internel stuff to exit fullscreen
                        browserControl.ExecuteScriptAsync(JSExitFullscreenScript);

                        // make the browser hose the parent form and maximize it
                        Form parentForm = ((Control)browserControl).Parent?.FindForm();
                        // BeginInvoke needs a live form with a window handle, hence these checks.
                        if (parentForm != null && !parentForm.IsDisposed && parentForm.IsHandleCreated)
                        {
                            parentForm.BeginInvoke(new Action(() =>
                            {
                                parentForm.WindowState = FormWindowState.Maximized;
                            }));
                        }
                    }
                }
                catch (Exception e)
                {
                    // Failures are logged as caught and the fullscreen change is otherwise
                    // ignored.
                    SingletonBase<LoggingManager>.Instance.LogException(e, caught: true);
                }
            }
        }

        void IDisplayHandler.OnStatusMessage(IWebBrowser browserControl, StatusMessageEventArgs statusMessageArgs)
        {
        }

        bool IDisplayHandler.OnConsoleMessage(IWebBrowser browserControl, ConsoleMessageEventArgs consoleMessageArgs)
        {
            return false;
        }

        #endregion

        public event EventHandler BrowserGotFocus;

        #region IFocusHandler Members

        void IFocusHandler.OnGotFocus()
        {
            // Raised with null sender and arguments, so subscribers cannot tell which browser
            // gained focus.
            if (BrowserGotFocus != null)
                BrowserGotFocus(null, null);
        }

        bool IFocusHandler.OnSetFocus(CefFocusSource source)
        {
            return false;
        }

        void IFocusHandler.OnTakeFocus(bool next)
        {
        }

        #endregion

        #region IKeyboardHandler Members

        public bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey)
        {
            return false;
        }

        public bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut)
        {
            // The key event type and fullscreen state are not checked, so every ESC event is
            // consumed and the page never receives it.
            if (27 == windowsKeyCode) // escape was pressed
            {
                browserControl.ExecuteScriptAsync(JSExitFullscreenScript);
                return true;
            }

            return false;
        }

        public bool OnAutoResize(IWebBrowser browserControl, IBrowser browser, CefSharp.Structs.Size newSize)
        {
            return false;
        }

        public bool OnTooltipChanged(IWebBrowser browserControl, ref string text)
        {
            return false;
        }
        #endregion
    }
}
