/*
 * Builds a web request whose Cookie header carries the cookies CEF holds for one or more URLs,
 * read synchronously while the request is constructed. GetCookiesSync visits a URL's cookies
 * through CEF's global cookie manager and joins them as "name=value;" pairs. It waits up to one
 * second for the last pair. A reset event ends the wait when the final cookie arrives, or when the
 * visitor's finalizer sends its empty callback.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;

namespace AlveVik
{
    internal class CefWebRequest : WebRequest
    {
        public CefWebRequest(string userAgent, params string[] cookiesUrl) : base(userAgent)
        {
            AddCookiesForUrls(cookiesUrl);
        }

        public CefWebRequest(string userAgent, Uri cookiesUrl) : base(userAgent)
        {
            AddCookiesForUrl(cookiesUrl.ToString());
        }

        /// <summary>
        /// The same as the first constructor, but it also passes a retry limit to the base request.
        /// </summary>
        public CefWebRequest(string userAgent, int maxRetries, params string[] cookiesUrl) : base(userAgent, maxRetries)
        {
            AddCookiesForUrls(cookiesUrl);
        }

        private void AddCookiesForUrls(string[] urls)
        {
            foreach (var url in urls)
            {
                AddCookiesForUrl(url);
            }
        }

        private void AddCookiesForUrl(string url)
        {
            // Null means CEF could not be asked, and the header is then left unchanged.
            var cookieData = GetCookiesSync(url);

            if (cookieData == null)
            {
                return;
            }
            WebClient.Headers.Add(HttpRequestHeader.Cookie, cookieData);
        }

        private static bool VisitUrlCookies(string url, bool includeHttpOnly, CefSharp.ICookieVisitor visitor)
        {
            try
            {
                var cookieManager = CefSharp.Cef.GetGlobalCookieManager();
                if (cookieManager != null)
                {
                    return cookieManager.VisitUrlCookies(url, includeHttpOnly, visitor);
                }
            }
            catch
            {
            }

            return false;
        }

        public static string GetCookiesSync(string url)
        {
            var trigger = new ManualResetEvent(false);

            var stringBuilder = new StringBuilder();
            // The visitor callback and the final read both touch the builder, so both lock on this
            // object.
            var stringBuilderLock = new object();

            var cookieVisitor = new CookieVisitor((cookie, count, total) =>
            {
                if (cookie != null)
                {
                    lock (stringBuilderLock)
                    {
                        // Example: cookies a=1 and b=2 build "a=1;b=2;".
                        stringBuilder.AppendFormat("{0}={1};", cookie.Name, cookie.Value);
                    }
                }

                // The count is zero-based, so count == total - 1 is the last cookie; total == 0 is
                // the finalizer's call, made when the visitor is collected.
                if (total == 0 || count == total - 1)
                {
                    try
                    {
                        trigger?.Set();
                    }
                    catch
                    {
                    }
                }
            });

            if (!VisitUrlCookies(url, true, cookieVisitor))
            {
                // Null tells AddCookiesForUrl to add no Cookie header.
                return null;
            }

            trigger.WaitOne(1000);
            var finishedTrigger = trigger;
            // Nulling the captured variable stops later callbacks from setting a disposed event,
            // and the catch around Set handles a race with Dispose.
            trigger = null;
            finishedTrigger.Dispose();

            string cookieData;
            lock (stringBuilderLock)
            {
                // Read under the lock, because a late callback may still be appending after the
                // one-second timeout.
                cookieData = stringBuilder.ToString();
            }

            return cookieData;
        }

        private class CookieVisitor : CefSharp.ICookieVisitor, IDisposable
        {
            public CookieVisitor(Action<CefSharp.Cookie, int, int> callback)
            {
                Callback = callback ?? throw new ArgumentNullException(nameof(callback));
            }

            ~CookieVisitor()
            {
                Callback(null, 0, 0);
            }

            private Action<CefSharp.Cookie, int, int> Callback { get; }

            public void Dispose()
            {
            }

            public bool Visit(CefSharp.Cookie cookie, int count, int total, ref bool deleteCookie)
            {
                Callback(cookie, count, total);
                return true;
            }
        }
    }
}
