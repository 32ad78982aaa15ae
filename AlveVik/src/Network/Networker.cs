/*
 * The network side of the downloader: a source of the browser's cookies that a request to a URL
 * should carry.
 */
using System.Net;

namespace AlveVik.Network
{
    public static class Networker
    {
        /// <summary>
        /// Adds the cookies kept for the URL (e.g. by the embedded browser) to the container.
        /// </summary>
        public interface IAddCookies
        {
            void AddCookiesForUrl(string url, CookieContainer cookieContainer);
        }
    }
}
