// Stand-in for the CefSharp browser library (embedded Chromium): the extension methods on IWebBrowser.
namespace CefSharp
{
    public static class WebBrowserExtensions
    {
        public static void ExecuteScriptAsync(this IWebBrowser browser, string script)
        {
            (browser.GetBrowser().MainFrame as Frame)?.ExecuteJavaScriptAsync(script);
        }

        public static void SetZoomLevel(this IWebBrowser browser, double zoomLevel)
        {
        }

        public static bool LoadHtml(this IWebBrowser browser, string html, string url)
        {
            browser.Load(url);
            return true;
        }

        public static void Reload(this IWebBrowser browser)
        {
            browser.Load(browser.Address);
        }

        public static void ShowDevTools(this IWebBrowser browser)
        {
        }
    }
}
