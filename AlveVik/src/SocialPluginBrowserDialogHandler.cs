using CefSharp;

namespace AlveVik
{
    internal class SocialPluginBrowserDialogHandler : ILifeSpanHandler
    {
        /// <summary>
        /// Called when the browser window is about to close.
        /// </summary>
        /// <param name="browserControl">The browser control</param>
        /// <param name="browser">The browser.</param>
        /// <returns>return true to cancel the close.</returns>
        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            return false;
        }

        /// <summary>
        /// Called after a new browser is created.
        /// </summary>
        /// <param name="browserControl">The browser control</param>
        /// <param name="browser">The newly created browser.</param>
        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        /// <summary>
        /// Called just before a browser is destroying it's underlying window handle.
        /// </summary>
        /// <param name="browserControl">The browser control</param>
        /// <param name="browser">the browser</param>
        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }

        /// <summary>
        /// Called when a new window is about to open.
        /// </summary>
        /// <param name="browserControl">The browser control</param>
        /// <param name="browser">The browser.</param>
        /// <param name="frame">The frame.</param>
        /// <param name="targetUrl">target url</param>
        /// <param name="targetFrameName">The name of the target frame.</param>
        /// <param name="targetDisposition">Indicates where the user intended to open the target (foreground tab, background tab, or popup window).</param>
        /// <param name="userGesture">Value will be true if a user gesture (e.g. mouse click) resulted in the popup.</param>
        /// <param name="popupFeatures">The popup features.</param>
        /// <param name="windowInfo">The window info.</param>
        /// <param name="browserSettings"></param>
        /// <returns>true to cancel the popup window.</returns>
        /// <param name="noJavascriptAccess">Set to true to disable javascript access for the new popup window.</param>
        /// <param name="newBrowser">Return a new IWebBrowser instance to embed in the popup window</param>
        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame,
            string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture,
            IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            newBrowser = null;

            // This allows for /dialog/pay success and failure callbacks to function properly
            if ((targetDisposition == WindowOpenDisposition.NewPopup)
                && UriHelper.IsPath(browserControl.Address, "/dialog/pay"))
            {
                return false;
            }

            // Open the target in the default browser instead and cancel the popup.
            RequestHelper.LaunchUrlInDefaultBrowser(targetUrl);
            return true;
        }
    }
}
