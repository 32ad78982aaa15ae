#region

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using CefSharp;
using Newtonsoft.Json;
using SharpBits.Base;

#endregion

namespace AlveVik
{
    public class RequestHelper
    {
       private const string GkGameroomUseOwnSharingEndpoint = "gameroom_use_own_sharing_endpoint";
        private const string _baseUrl = "https://www.facebook.com";
        private const string _gameBaseUrl = "https://apps.facebook.com";

        /// <summary>
        /// Relative paths: the properties below prefix them with the sandboxified BaseUrl, so they
        /// must begin with a slash.
        /// </summary>
        private const string _updateCheckUrl = "/canvas_frame/updates";
        private const string FenixUpdateUrl = "/arcade/update/fenix";

        private const string _notificationCheckUrl = "/canvas_frame/notifications";

        private const string _loggingUrl = "/gamesdesktoplogging.php";

        private const string _renderProcessTerminatedUrl = "/games/desktop/render_process_terminated/";
        private const string _notificationRenderUrl = "/games/desktop/notif-toast";
        private const string _notificationDataUrl = "/games/desktop/notif-toast-data";
        private const string _gameDownloadedToastContentUrl = "/games/desktop/download-notif-toast-content";

        private const string _gameUpdateGameInfoUrl = "/async/games/desktop/gamedata";
        private const string GamesGameTimeUrl = "/async/games/gametime";

        private const string _personaUpdateUrl = "/async/games/desktop/persona";
        private const string _runningGameUpdateUrl = "/async/games/desktop/gamestatus";

        private const string _arcadeUpdateAvailableToastContentUrl = "/games/desktop/app-update-available";

        private const string ArcadeGamesDesktopDownloadSegment = "/async/games/desktop/download_file_segment";

        private const string _promoModalUrl = "/games/desktop/promo_modal";

        private const string _ovrAccessTokenUrl = "/gameroom/oculus_access_token/";

        private const string _featurePanelUrl = "/games/desktop/panel";

        public const string HomepagePath = "/gameroom";

        public const string LaunchScheme = @"melvalix://";
        public static bool NetworkAvailable = true;

        /// <summary>
        /// Read by SandboxifyUrl on every URL access, so changing Tier or Sandbox at runtime
        /// changes every address built afterwards. A non-empty Tier takes precedence over Sandbox.
        /// </summary>
        public static string Tier = EnvironmentHelper.IsDebug ? "" : String.Empty;
        public static string Sandbox = EnvironmentHelper.IsDebug ? "" : String.Empty;

        private const int InitializeDeviceInformationMaxRetries = 3;

        public static string DeviceGuid { get; set; }

        public static string AddTier(string url)
        {
            return SpliceString(url, ".facebook", Tier + ".", true);
        }

        public static string AddSandbox(string url)
        {
            // NOTE: Currently we only support one sandbox otherwise changing sandbox will be hard
            if (url.Contains(String.Format(".{0}.sb.", Sandbox)))
            {
                return url;
            }
            return SpliceString(url, ".facebook.", Sandbox + ".sb.", true);
        }

        public static string SandboxifyUrl(string url)
        {
            if (Tier.Length > 0)
            {
                // Tiers trump sandboxes
                return AddTier(url);
            }
            return Sandbox.Length > 0 ? AddSandbox(url) : url;
        }

        /// <summary>
        /// Inserts addition into url at the first ordinal match of needle. When
        /// isAdditionBeforeNeedle is true the offset is 1, so the text goes in just after the
        /// needle's leading dot. When it is false, the text goes after the whole needle. With no
        /// match, the url comes back untouched.
        /// </summary>
        private static string SpliceString(string url, string needle, string addition, bool isAdditionBeforeNeedle)
        {
            var index = url.IndexOf(needle, StringComparison.Ordinal);
            var add = isAdditionBeforeNeedle
                ? 1
                : needle.Length; // add after the . in facebook.com since we need to add the sandbox/tier
            if (index != -1)
            {
                return url.Substring(0, (index + add)) + addition + url.Substring((index + add));
            }
            return url;
        }

        public static string BaseUrl
        {
            get { return SandboxifyUrl(_baseUrl); }
        }

        public static string GameBaseUrl
        {
            get { return SandboxifyUrl(_gameBaseUrl); }
        }

        /// <summary>
        /// Uses the raw _baseUrl constant, so this address ignores Tier and Sandbox; the current
        /// app version goes in as the "version" query value.
        /// </summary>
        public static string GetCheckBlockedVersionUrl()
        {
            return
                new UriBuilder(string.Format("{0}/gameroom/check_blocked_version", _baseUrl)).SetQueryParameter(
                    "version", EnvironmentHelper.AppVersion.ToString()).ToString();
        }

        /// <summary>
        /// False for strings UriHelper cannot parse. Otherwise it compares only the path prefix, so
        /// the host and the query do not matter.
        /// </summary>
        public static bool IsDialogUrl(string url)
        {
            var uri = UriHelper.GetUriFromString(url);
            return uri != null && uri.LocalPath.StartsWith("/dialog");
        }

        public static string UpdateCheckUrl
        {
            get { return (RequestHelper.BaseUrl + _updateCheckUrl); }
        }
        public static string UpdateFenixUrl
        {
            get { return (RequestHelper.BaseUrl + FenixUpdateUrl); }
        }

        public static string NotificationCheckUrl
        {
            get { return (RequestHelper.BaseUrl + _notificationCheckUrl); }
        }

        public static string RenderProcessTerminatedUrl
        {
            get { return (RequestHelper.BaseUrl + _renderProcessTerminatedUrl); }
        }

        public static string NotificationRenderUrl
        {
            get { return (RequestHelper.BaseUrl + _notificationRenderUrl); }
        }

        public static string NotificationDataUrl
        {
            get { return (RequestHelper.BaseUrl + _notificationDataUrl); }
        }

        public static string GameDownloadedToastContentUrl
        {
            get { return (RequestHelper.BaseUrl + _gameDownloadedToastContentUrl); }
        }

        public static string PersonaUpdateUrl
        {
            get { return (RequestHelper.BaseUrl + _personaUpdateUrl); }
        }

        public static string RunningGameUpdateUrl
        {
            get { return (RequestHelper.BaseUrl + _runningGameUpdateUrl); }
        }

        public static string GameUpdateGameInfoUrl
        {
            get { return (RequestHelper.BaseUrl + _gameUpdateGameInfoUrl); }
        }

        public static string GamesGameTimeInfoUrl 
        {
            get { return (RequestHelper.BaseUrl + GamesGameTimeUrl); }
        }

        public static string ArcadeUpdateAvailableToastContentUrl
        {
            get
            {
                return (RequestHelper.BaseUrl + _arcadeUpdateAvailableToastContentUrl);
            }
        }

        public static string LoggingUrl
        {
            get { return (RequestHelper.BaseUrl + _loggingUrl); }
        }

        private const string _appLoginUrl = "/dialog/oauth";
        private const string _feedShareUrl = "/dialog/feed";
        private const string _gameShareUrl = "/games/share";
        private const string _appRequestUrl = "/dialog/app_requests";
        public const string PayUrl = "/dialog/pay";

        public static string AppLoginUrl { get { return (RequestHelper.BaseUrl + _appLoginUrl); } }
        public static string FeedShareUrl { get { return (RequestHelper.BaseUrl + _feedShareUrl); } }
        public static string GameShareUrl { get { return (RequestHelper.BaseUrl + _gameShareUrl); } }
        public static string AppRequestUrl { get { return (RequestHelper.BaseUrl + _appRequestUrl); } }
        public static string PayRequestUrl { get { return (RequestHelper.BaseUrl + PayUrl); } }

        public static string DownloadSegmentUrl
        {
            get { return (RequestHelper.BaseUrl + ArcadeGamesDesktopDownloadSegment); }
        }

        public static string GetOVRAccessTokenUrl
        {
            get { return (RequestHelper.BaseUrl + _ovrAccessTokenUrl); }
        }

        /// <summary>
        /// These two are built on the apps host (GameBaseUrl), not on BaseUrl like the other
        /// properties.
        /// </summary>
        public static string FeaturePanelUrl
        {
            get { return (RequestHelper.GameBaseUrl + _featurePanelUrl); }
        }

        public static string PromoModalUrl
        {
            get { return (RequestHelper.GameBaseUrl + _promoModalUrl); }
        }

        private const string _liveDialogUrl = "/dialog/live_broadcast";
        public static string LiveDialogUrl { get { return (RequestHelper.BaseUrl + _liveDialogUrl); } }

        /// <summary>
        /// Reuses the GUID stored in settings, or creates one on first run. It always writes the
        /// value back, so later runs get the same DeviceGuid.
        /// </summary>
        public static void InitializeDeviceInformation()
        {
            RequestHelper.DeviceGuid = SingletonBase<FBSettings>.Instance.GetValue<string>("DeviceGUID");
            if (RequestHelper.DeviceGuid == null)
            {
                RequestHelper.DeviceGuid = Guid.NewGuid().ToString();
            }

            SingletonBase<FBSettings>.Instance.SetValue("DeviceGUID", RequestHelper.DeviceGuid);
        }

        /// <summary>
        /// Parses the launch arguments for a game id
        /// </summary>
        /// <returns>Item1 is Game ID. Item2 is FBSource. Null if no game ID is found.</returns>
        public static Tuple<string, string> GetGameIdAndSourceFromLaunch()
        {
            // Precedence is -gameId over deeplink
            var gameId = ArgumentHelper.GetGameIdArgument();
            // The deeplink branch runs only when no explicit game id argument was given. It
            // returns null when the launch scheme is missing or is not a gameid link.
            if (string.IsNullOrEmpty(gameId))
            {
                // No explicit game Id, check for deeplink
                var uri = ArgumentHelper.GetLaunchScheme();
                gameId = SchemeHelper.GetGameSchemeId(uri);
                if (gameId == null) return null;

                var fbSource = SchemeHelper.GetFBSource(uri);
                if (string.IsNullOrEmpty(fbSource))
                {
                    // Default FBSource when none is given
                    fbSource = "games_desktop_shortcut";
                }
                
                return new Tuple<string, string>(gameId, fbSource);
            }
            // An explicit -gameId argument never carries a source, so the default shortcut source
            // is always used here.
            return new Tuple<string, string>(gameId, "games_desktop_shortcut");
        }

        /// <summary>
        /// Rebuilt on every read, because it re-parses the launch arguments each time.
        /// </summary>
        public static string StartupUrlWithArguments
        {
            get
            {
                // Check for GameId argument or launch scheme
                var gameIdAndSource = GetGameIdAndSourceFromLaunch();
                IDictionary<string, string> canvasParams = null;
                // gameIdAndSource is null when there is no game to open. GetCanvasUrl(null) then yields
                // the /gameroom home page.
                if(gameIdAndSource?.Item1 != null)
                    // Only look for canvas params when opening a game
                    canvasParams = SchemeHelper.GetCanvasParamsFromQuery(ArgumentHelper.GetLaunchScheme());

                var urlBuilder =
                    new UriBuilder(GetCanvasUrl(gameIdAndSource?.Item1))
                        .SetQueryParameter("initialize", "true")
                        .SetQueryParameters(canvasParams);

                var fbsource = gameIdAndSource?.Item2;
                if (fbsource != null)
                {
                    urlBuilder.SetQueryParameter("fbsource", fbsource);
                }

                // Check for auto login arguments.   If found, transform the url.
                var autoLoginArguments = ArgumentHelper.GetAutoLoginArgumentValues();
                if (autoLoginArguments != null)
                {
                    // The whole built URL becomes the "next" value of login.php. Its ampersands
                    // are turned into %26 first, so its own query pairs are not split into
                    // separate parameters of the login URL.
                    var nextParam = urlBuilder.ToString().Replace("&", "%26");
                    urlBuilder = new UriBuilder(BaseUrl + "/login.php").SetQueryParameter("next", nextParam);
                    foreach (KeyValuePair<string, string> autoLoginArgumentKeyValue in autoLoginArguments)
                    {
                        // Trim the "-" off the key when building the UriBuilder
                        urlBuilder.SetQueryParameter(autoLoginArgumentKeyValue.Key.Substring(1), autoLoginArgumentKeyValue.Value);
                    }
                }
                
                return urlBuilder.ToString();
            }
        }

        public static string HomeUrl
        {
            get
            {
                return
                    new UriBuilder(GetCanvasUrl(""))
                        .SetQueryParameter("initialize", "true").ToString();
            }
        }

        public static string GetCanvasUrl(string gameId, bool sandboxify = true)
        {
            string url;
            if (string.IsNullOrEmpty(gameId))
            {
                var baseUrl = sandboxify ? BaseUrl : _baseUrl;
                url = string.Format("{0}/gameroom", baseUrl);
            }
            else
            {
                var gameBaseUrl = sandboxify ? GameBaseUrl : _gameBaseUrl;
                url = string.Format("{0}/{1}/", gameBaseUrl, gameId);
            }
            return url;
        }

        public static bool IsCanvasUrl(string url)
        {
            // A plain prefix test against the current sandboxified apps host, so URLs for another
            // tier or sandbox do not count.
            return (url != null) && url.StartsWith(GameBaseUrl);
        }

        public static void LaunchUrlInDefaultBrowser(string url)
        {
            try
            {
                // Starting a URL hands it to the shell's default handler. If that throws, the
                // named browsers are tried in order.
                System.Diagnostics.Process.Start(url);
            }
            catch (Exception e)
            {
                // Any stops at the first browser that starts. The original exception is logged
                // only when every fallback fails too.
                if (BrowserToCheckForLaunchingUrl.Any(browser => LaunchUrlInBrowser(browser, url)))
                {
                    return;
                }

                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
        }

        private static readonly string[] BrowserToCheckForLaunchingUrl = {
            "chrome",
            "firefox",
            "iexplore"
        };


        private static bool LaunchUrlInBrowser(string browser, string url)
        {
            try
            {
                System.Diagnostics.Process.Start(browser, url);
            }
            catch
            {
                return false;
            }
            return true;
        }

        public static bool HaveLoggedIn;
        public static bool HaveVisitedLoginPage;
        /// <summary>
        /// Returns true only on the first call per process, which is when the app-opened event is
        /// logged. The cookie store is flushed on every call, and the task it returns is not
        /// awaited.
        /// </summary>
        public static bool HandleLoggedIn()
        {
            var ignored = Cef.GetGlobalCookieManager().FlushStoreAsync();

            // User is logged in, allow the 'X' button to close (minimize to tray) the app
            MainForm.AllowHideOnClose = true;

            // Check if this is the first time we're hitting this code path per game launch.
            // We only want to log this session once.
            if (!HaveLoggedIn)
            {
                // A logged-in event is recorded only when the login page was seen earlier in this
                // run. A session that was already signed in logs only app-opened.
                if (HaveVisitedLoginPage)
                {
                    SingletonBase<LoggingManager>.Instance.LogLoggedIn();
                }

                HaveLoggedIn = true;
                SingletonBase<LoggingManager>.Instance.LogAppOpened(MainForm.ColdStart);
                return true;
            }
            return false;
        }

        /// <summary>
        /// The flag is only set before login succeeds. Reaching the login page after login leaves
        /// it unchanged.
        /// </summary>
        public static void HandleVisitedLoginPage()
        {
            // Check if this is the first time a user has hit this code path
            // per game launch.  If we're stopping at the login page, the
            // user has not logged in.
            if (!HaveLoggedIn && !HaveVisitedLoginPage)
            {
                HaveVisitedLoginPage = true;
            }
        }

        #region Graph API

        private const string GraphApiVersion = "v2.5";
        private const string GraphUrlFormat = "https://graph.facebook.com/{0}/";

        /// <summary>
        /// The format string ends in a slash so that relative queries resolve beneath the version
        /// segment.
        /// </summary>
        private static Uri GraphUri
        {
            get { return new Uri(string.Format(CultureInfo.InvariantCulture, GraphUrlFormat, GraphApiVersion)); }
        }

        /// <summary>
        /// Sends a request to the Graph API.
        /// </summary>
        /// <param name="query">Graph API Node/Edge</param>
        /// <param name="accessToken"></param>
        /// <returns>Node/Edge data, or empty collection</returns>
        /// <exception cref="ArgumentNullException"></exception>
        public static IDictionary<string, object> GraphApiRequest(string query, string accessToken)
        {
            if (string.IsNullOrEmpty(query))
            {
                throw new ArgumentNullException("query");
            }

            // A leading slash would make the relative URI resolve from the host root and drop the
            // version segment, so it is stripped. "/me/friends" resolves to ".../v2.5/me/friends".
            query = (query[0] == '/') ? query.Substring(1) : query;
            var url = new UriBuilder(new Uri(GraphUri, query))
                .SetQueryParameter("access_token", accessToken)
                .ToUri();

            string result;
            using (var webRequest = new WebRequest(RequestBuilder.UserAgent))
            {
                result = webRequest.DownloadStringWithRetries(url);
            }

            // An empty or null response gives an empty dictionary rather than null. Invalid JSON
            // is not caught here.
            return string.IsNullOrEmpty(result)
                ? new Dictionary<string, object>()
                : JsonConvert.DeserializeObject<Dictionary<string, object>>(result);
        }
        #endregion

        public static string BuildPanelUrl(string url)
        {
            return GameBaseUrl + url;
        }

        /// <summary>
        /// Only the values are escaped; the keys are written as given. The trailing ampersand is
        /// removed, so {a:"1", b:"2"} gives "a=1&amp;b=2". An empty dictionary gives an empty
        /// string.
        /// </summary>
        public static string SerializeParameters(Dictionary<string, string> dict)
        {
            if (dict.Count == 0) return string.Empty;

            var sb = new StringBuilder();

            foreach (var pair in dict)
            {
                sb.AppendFormat("{0}={1}&", pair.Key, UriHelper.EscapeDataString(pair.Value));
            }

            sb.Remove(sb.Length - 1, 1);

            return sb.ToString();
        }
    }
}
