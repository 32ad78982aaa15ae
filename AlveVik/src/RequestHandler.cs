/*
 * Filters main-frame navigations in a CefSharp browser, using the WhitelistedUrls singleton to
 * decide whether each one stays in the app, opens in the system browser or is redirected.
 * OnBeforeBrowse holds the logic: it records canvas request ids into GameEnvironment, honours the
 * MainView bypass flags, and unwraps link-shim URLs. It then applies the whitelist verdict and any
 * alternate action of a rejected rule. The other IRequestHandler members return fixed defaults,
 * several of them disposing an unused callback, and a render process termination raises
 * RequestCrashed and logs the address.
 */
namespace AlveVik
{
    using System;
    using System.Linq;
    using CefSharp;
    using System.Collections.Generic;
    using System.Security.Cryptography.X509Certificates;

    internal class RequestHandler : IRequestHandler
    {
        /// <summary>
        /// Schemes handed to the operating system in OnProtocolExecution; matching is by string
        /// prefix, so "mailto:someone" matches.
        /// </summary>
        private readonly ISet<string> approvedProtocolExecutionTypes = new HashSet<string> { "mailto" };

        public event EventHandler<StringEventArgs> RequestCrashed;

        /// <summary>
        /// Returning false lets the navigation proceed in the app; every branch that returns true
        /// has first sent the URL elsewhere, to the default browser or to a new load.
        /// </summary>
        public bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect)
        {
            // Subframes are never filtered; only the top-level document is checked.
            if (!frame.IsMain)
            {
                return false;
            }

            // A canvas query like request_ids=12,34 replaces the shared list with "12" and "34"; a
            // canvas URL without that parameter clears the list so ids from an earlier load do not
            // linger.
            if (RequestHelper.IsCanvasUrl(request.Url))
            {
                string canvasRequestIds;
                if (UriHelper.GetUrlParamsFromQuery(request.Url).TryGetValue("request_ids", out canvasRequestIds))
                {
                    var requestIds = canvasRequestIds.Split(new[] { ',' }).ToList();
                    GameEnvironment.AppRequestIds = requestIds;
                }
                else
                {
                    GameEnvironment.AppRequestIds?.Clear();
                }
            }

            // The bypass flags skip everything below, including the main-frame logging.
            if (MainView.IgnoreWhitelistOnce || MainView.IgnoreWhitelistAlways)
            {
                return false;
            }

            // A link-shim URL in either scheme, after sandbox rewriting, carries its target in u;
            // a target that isn't whitelisted opens externally, while a whitelisted one falls
            // through so the shim URL itself is judged below.
            if (request.Url.StartsWith(RequestHelper.SandboxifyUrl("http://l.facebook.com/l.php")) ||
                request.Url.StartsWith(RequestHelper.SandboxifyUrl("https://l.facebook.com/l.php")))
            {
                string url;
                UriHelper.GetUrlParamsFromQuery(request.Url).TryGetValue("u", out url);
                if (!SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(url))
                {
                    RequestHelper.LaunchUrlInDefaultBrowser(url);
                    return true;
                }
            }

            // Filled from any rejected rule the lookup passes; they stay None and empty for
            // unlisted URLs and for rejected rules without an alternate.
            var navigationType = WhitelistedUrls.Node.AlternateActionType.None;
            var navigationUrl = "";
            var navigationEnabled = SingletonBase<WhitelistedUrls>.Instance.IsWhitelistedUrl(request.Url, ref navigationType, ref navigationUrl);
            SingletonBase<LoggingManager>.Instance.LogMainFrameUrl(request.Url, navigationEnabled);
            if (navigationEnabled)
            {
                return false;
            }

            // A rejected rule with an alternate replaces the request: the messages entry in
            // WhitelistedUrls, for instance, is rejected with LaunchDefaultBrowser, so its
            // alternate page opens in the system browser. The None case cannot be reached past
            // this guard.
            if (navigationType != WhitelistedUrls.Node.AlternateActionType.None && navigationUrl.Length > 0)
            {
                switch (navigationType)
                {
                    case WhitelistedUrls.Node.AlternateActionType.None:
                        break;
                    case WhitelistedUrls.Node.AlternateActionType.LaunchDefaultBrowser:
                        RequestHelper.LaunchUrlInDefaultBrowser(navigationUrl);
                        return true;
                    case WhitelistedUrls.Node.AlternateActionType.LoadInApp:
                        browserControl.Load(navigationUrl);
                        return true;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }

            // Unlisted URLs and rejected ones without an alternate leave the app for the default
            // browser.
            RequestHelper.LaunchUrlInDefaultBrowser(request.Url);
            return true;
        }

        public bool OnOpenUrlFromTab(IWebBrowser browserControl,IBrowser browser,IFrame frame,string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture)
        {
            return false;
        }

        /// <summary>
        /// The callback is disposed unanswered and false is returned, so the request with the bad
        /// certificate is cancelled rather than allowed.
        /// </summary>
        public bool OnCertificateError(IWebBrowser browserControl,IBrowser browser,CefErrorCode errorCode,string requestUrl,ISslInfo sslInfo,IRequestCallback callback)
        {
            if (callback != null)
            {
                callback.Dispose();
            }
            return false;
        }

        public bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback)
        {
            return false;
        }

        public void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath)
        {
        }

        /// <summary>
        /// Every resource load continues synchronously, so the asynchronous callback is disposed
        /// unused.
        /// </summary>
        public CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback)
        {
            if (callback != null)
            {
                callback.Dispose();
            }
            return CefReturnValue.Continue;
        }

        /// <summary>
        /// No credentials are ever supplied; returning false cancels the authentication request.
        /// </summary>
        public bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback)
        {
            if (callback != null)
            {
                callback.Dispose();
            }
            return false;
        }

        /// <summary>
        /// Subscribers are notified before the terminated address is logged.
        /// </summary>
        public void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status)
        {
            RequestCrashed?.Invoke(this, new StringEventArgs(GameEnvironment.CurrentGameId));
            SingletonBase<LoggingManager>.Instance.LogRenderProcessTerminated(browserControl.Address);
        }

        public bool OnQuotaRequest(IWebBrowser browserControl,IBrowser browser, string originUrl, long newSize,IRequestCallback callback)
        {
            if (callback != null)
            {
                callback.Dispose();
            }
            return false;
        }

        public void OnResourceRedirect(IWebBrowser browserControl,IBrowser browser,IFrame frame,IRequest request,IResponse response,ref string newUrl)
        {

        }

        /// <summary>
        /// For an approved scheme the in-browser load is stopped and true lets the OS protocol
        /// handler run; other schemes are refused.
        /// </summary>
        public bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url)
        {
            if (approvedProtocolExecutionTypes.Any(url.StartsWith))
            {
                browser.StopLoad();
                return true;
            }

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

        public void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response,UrlRequestStatus status,long receivedContentLength)
        {
        }
    }
}
