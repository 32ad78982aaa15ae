/*
 * Copies the cookies the CEF browser holds for a URL into a .NET CookieContainer. The caller is
 * blocked until CEF has visited the cookies or one second has passed. CEF calls the visitor
 * asynchronously, and a reset event signals when the last cookie arrives. The visitor's finalizer
 * sends one final empty callback, so a visit that delivers no cookies still releases the wait.
 */
using System;
using System.Net;
using System.Threading;
using AlveVik.Network;

namespace AlveVik
{
    internal class CefCookieAdder : Networker.IAddCookies
    {
        public virtual void AddCookiesForUrl(string url, CookieContainer cookieContainer)
        {
            GetCookiesSync(url, cookieContainer);
        }

        /// <summary>
        /// Any exception, or a missing global cookie manager, is reported as false, and the caller
        /// then skips waiting.
        /// </summary>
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

        public static void GetCookiesSync(string url, CookieContainer cookieContainer)
        {
            var trigger = new ManualResetEvent(false);

            var cookieVisitor = new CookieVisitor((cookie, count, total) =>
            {
                if (cookie != null)
                {
                    cookieContainer.Add(new Uri(url), new Cookie(cookie.Name, cookie.Value));
                }

                // The count is zero-based, so count == total - 1 marks the last cookie; total == 0
                // covers the finalizer's null callback.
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
                trigger.Dispose();
                return;
            }

            // Returns after at most 1000 ms, even if not every cookie has been delivered by then.
            trigger.WaitOne(1000);
            var finishedTrigger = trigger;
            // Nulling the captured variable makes any later callback skip Set, and the catch
            // around Set covers a call racing with Dispose.
            trigger = null;
            finishedTrigger.Dispose();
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
