/*
 * Builds once and caches the user agent string sent by both the version-check request and the
 * embedded browser, from the Windows version, the OS bitness, the CEF Chromium version and the
 * app's product version.
 */
using System;
using System.Windows.Forms;
using System.Net.Sockets;
using CefSharp;

namespace AlveVik
{
    /// Handles the token and version
    static class RequestBuilder
    {
        /// <summary>
        /// Null until UserAgent is first read, then reused for the rest of the run.
        /// </summary>
        static string userAgent;

        public static string CSRFToken { get; set; }

        public static string UserAgent {
            get {
                if (userAgent == null)
                {
                    var versionNT = OsOnlyMajorAndMinorVersionString;
                    if (Environment.Is64BitOperatingSystem)
                    {
                        versionNT += "; WOW64";
                    }
                    userAgent =
                        $"Mozilla/5.0 ({versionNT}) AppleWebKit/537.36 (KHTML, like Gecko) " +
                        $"Chrome/{Cef.ChromiumVersion} " +
                        $"CanvasFrame/{Application.ProductVersion} Safari/537.36 " +
                        $"FacebookCanvasDesktop FBAN/GamesWindowsDesktopApp " +
                        $"FBAV/{Application.ProductVersion}";
                }
                return userAgent;
            }
        }

        public static String OsOnlyMajorAndMinorVersionString
        {
            get
            {
                Version windowsVersion = Environment.OSVersion.Version;
                // Build and revision are dropped: an OS version of 6.1.7601 gives "Windows NT
                // 6.1", and on a 64-bit OS the user agent then reads "Windows NT 6.1; WOW64".
                return $"Windows NT {windowsVersion.Major}.{windowsVersion.Minor}";
            }
        }
    }
}
