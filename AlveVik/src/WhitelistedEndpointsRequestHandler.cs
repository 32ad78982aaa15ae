/*
 * Serves as a CefSharp request and life-span handler that lets a browser navigate or open pop-ups
 * only to URLs that start with one of the listed endpoints, each passed through
 * RequestHelper.SandboxifyUrl first. Any other navigation or pop-up is cancelled; when such a URL
 * starts with the game base URL, GameBasedRequestUrlHandling is raised with it first, so a
 * subscriber can handle it elsewhere. The remaining members return false, null or Continue, which
 * leaves CEF's default handling in place.
 */
using CefSharp;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace AlveVik
{
    class WhitelistedEndpointsRequestHandler : IRequestHandler, ILifeSpanHandler
    {
        /// <summary>
        /// Holds endpoints before sandboxing; SandboxifyUrl is applied to each one at every check.
        /// </summary>
        private readonly List<string> whitelistedEndpoints;

        public event EventHandler<StringEventArgs> GameBasedRequestUrlHandling;

        public WhitelistedEndpointsRequestHandler(string whitelistedEndpoint)
            : this(new List<string> { whitelistedEndpoint })
        {
        }

        public WhitelistedEndpointsRequestHandler(List<string> whitelistedEndpoints)
        {
            this.whitelistedEndpoints = whitelistedEndpoints;
        }

        /// <summary>
        /// Returns true to cancel. Example: with an endpoint whose sandboxed form is S, S +
        /// "/page?x=1" returns false and loads, while any URL not starting with a sandboxed
        /// endpoint returns true. The test is a plain prefix match on the whole URL string, so any
        /// path or query under a listed endpoint passes.
        /// </summary>
        private bool HandleRequestUrl(string requestUrl)
        {
            // If request url from a whitelisted request
            if (whitelistedEndpoints.Exists(endpoint => requestUrl.StartsWith(RequestHelper.SandboxifyUrl(endpoint))))
            {
                return false;
            }

            // If request is for the game base url (www.hostname.com, no sandbox)
            if (requestUrl.StartsWith(RequestHelper.GameBaseUrl))
            {
                // The event is raised before the cancel is returned, so subscribers see the URL
                // even though this browser never loads it.
                GameBasedRequestUrlHandling?.Invoke(this, new StringEventArgs(requestUrl));
            }

            return true;
        }

        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
        {
            // Runs for every navigation, redirects included; true from HandleRequestUrl cancels
            // it.
            return HandleRequestUrl(request.Url);
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            // Returning false leaves CEF's default behaviour; no whitelist check is made in this
            // callback.
            return false;
        }

        public bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback)
        {
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            return CefReturnValue.Continue;
        }

        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            return false;
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            return false;
        }

        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
        }

        public bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback)
        {
            return false;
        }

        public void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl)
        {
        }

        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            return false;
        }

        public void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return false;
        }

        public IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response)
        {
            return null;
        }

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength)
        {
        }

        bool ILifeSpanHandler.OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser)
        {
            // This condition handles when a game info endpoint attempts to redirect to the game base url (www.hostname.com)
            newBrowser = null;
            // With newBrowser null no custom browser hosts the pop-up; true from HandleRequestUrl
            // blocks it, and false lets CEF open it its default way.
            return HandleRequestUrl(targetUrl);
        }

        void ILifeSpanHandler.OnAfterCreated(IWebBrowser browserControl, IBrowser browser)
        {
        }

        bool ILifeSpanHandler.DoClose(IWebBrowser browserControl, IBrowser browser)
        {
            // Returning false lets the browser close in the normal way.
            return false;
        }

        void ILifeSpanHandler.OnBeforeClose(IWebBrowser browserControl, IBrowser browser)
        {
        }
    }
}
