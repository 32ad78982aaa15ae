// Stand-in for the CefSharp browser library (embedded Chromium): the global Cef entry points and
// the cookie manager. No Chromium is started; the cookie manager holds only cookies set on it.
// Initialize keeps the settings it was given (InitializedSettings), so a run can show what the
// program passed to Chromium.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public static class Cef
    {
        private static readonly CookieManager cookieManager = new CookieManager();

        public static string ChromiumVersion => "63.0.0.0";

        public static void EnableHighDPISupport()
        {
        }

        public static CefSettings InitializedSettings { get; private set; }

        public static bool Initialize(CefSettings settings)
        {
            InitializedSettings = settings;
            return true;
        }

        public static void RefreshWebPlugins()
        {
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return cookieManager;
        }
    }

    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class CookieManager : ICookieManager
    {
        private readonly List<KeyValuePair<string, Cookie>> cookies = new List<KeyValuePair<string, Cookie>>();

        public bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback = null)
        {
            return true;
        }

        /// <summary>Keeps a cookie for the host of the url (replacing one of the same name).</summary>
        public bool SetCookie(string url, Cookie cookie)
        {
            string host = new Uri(url).Host;
            lock (cookies)
            {
                cookies.RemoveAll(c => HostMatches(c.Key, host) && c.Value.Name == cookie.Name);
                cookies.Add(new KeyValuePair<string, Cookie>(host, cookie));
            }
            return true;
        }

        /// <summary>
        /// Visits the cookies kept for the url's host, on the calling thread, then disposes the visitor.
        /// Returns false when there is nothing to visit (no visit is started).
        /// </summary>
        public bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor)
        {
            string host = new Uri(url).Host;
            List<KeyValuePair<string, Cookie>> matching;
            lock (cookies)
            {
                matching = cookies.FindAll(c => HostMatches(c.Key, host));
            }
            if (matching.Count == 0)
            {
                return false;
            }

            for (int i = 0; i < matching.Count; i++)
            {
                bool deleteCookie = false;
                bool goOn = visitor.Visit(matching[i].Value, i, matching.Count, ref deleteCookie);
                if (deleteCookie)
                {
                    lock (cookies)
                    {
                        cookies.Remove(matching[i]);
                    }
                }
                if (!goOn)
                {
                    break;
                }
            }
            visitor.Dispose();
            return true;
        }

        public Task<bool> FlushStoreAsync()
        {
            return Task.FromResult(true);
        }

        private static bool HostMatches(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
