/*
 * Collects application telemetry events and sends them to RequestHelper.LoggingUrl as URL-encoded
 * JSON. Each event is a nested LogBase subclass that carries an event name and its fields. The
 * public Log* methods build a record and pass it to Log, which either uploads it at once on the
 * calling thread or adds it to a shared queue. A thread-pool flush sends the queue when it reaches
 * ten entries or every sixty seconds. Each record that gets through Log is also pushed onto a
 * capped, newest-first list that serves as a recent-activity trace for user feedback. Paired
 * beginning and ending records measure durations, and debug builds also append each record to a
 * local file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CefSharp;
using AlveVik.Properties;
using Newtonsoft.Json;

namespace AlveVik
{
    /// <summary>
    /// Three locks guard separate state: the send queue, the feedback trace list and the debug
    /// file. No method here holds two of them at once.
    /// </summary>
    public class LoggingManager : SingletonBase<LoggingManager>
    {
        /// <summary>
        /// Holds the most recent records first, at most MaxLogListCount of them. It is touched only
        /// under _feedbackLogListLock, because Log runs on caller threads while feedback
        /// serialization may run at the same time.
        /// </summary>
        private readonly LinkedList<LogBase> _feedbackLogList = new LinkedList<LogBase>();
        private readonly object _feedbackLogListLock = new object();
        private const int MaxLogListCount = 25;

        private const string FlytrapConfigID = "YOUR_FLYTRAP_CONFIG_ID";

        /// <summary>
        /// Holds pending non-blocking records, guarded by _logQueueLock. FlushLogQueue holds that
        /// lock for the whole upload, so callers of Log wait until an in-flight batch finishes.
        /// </summary>
        private readonly List<LogBase> _logQueue = new List<LogBase>();
        private readonly object _logQueueLock = new object();
        /// <summary>
        /// When the queue reaches this count, an asynchronous flush is scheduled, so a threshold
        /// batch starts at ten records.
        /// </summary>
        private const int MaxLogQueueCount = 10;
        /// <summary>
        /// Milliseconds between timer-driven flushes (sixty seconds), so a quiet session still
        /// sends its few queued records.
        /// </summary>
        private const int MaxLogQueueFlushTime = 60000;

        private readonly object _localLogLock = new object();
        /// <summary>
        /// Chosen lazily on the first debug write and kept for the instance's lifetime, so one
        /// instance writes one file.
        /// </summary>
        private string _localLogFilePath;

        public LoggingManager()
        {
            // The timer is referenced only by this local and its handler. It calls
            // FlushLogQueueAsync every interval, and the flush returns at once when the queue is
            // empty.
            var logForceFlushTimer = new System.Timers.Timer();
            logForceFlushTimer.Elapsed += (sender, e) => FlushLogQueueAsync();
            logForceFlushTimer.Interval = MaxLogQueueFlushTime;
            logForceFlushTimer.Enabled = true;
            logForceFlushTimer.Start();

            // Stored in a static shared by every record, so each record carries the entry
            // assembly's version string.
            LogBase.Version = Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public void LogException(Exception exception, bool caught = true, bool blocking = false)
        {
            // The stored text is exception.ToString(), which holds the message and the trace,
            // while the hash covers StackTrace alone. Two exceptions thrown from the same place
            // with different messages therefore share one MD5 value.
            Log(new ExceptionLog(exception.ToString(), HashHelper.ComputeStringMD5(exception.StackTrace), caught), blocking);
        }

        public void LogMainFrameUrl(string url, bool whitelisted)
        {
            Log(new MainFrameUrlLog(url, whitelisted));
        }

        public OpenedAppLog LogAppOpened(bool coldStart)
        {
            // Only a cold start carries the reference-id argument; a warm start sends an empty
            // string. The returned record is the start point that LogCanInteract later measures
            // against.
            var openedAppLog = new OpenedAppLog(coldStart, coldStart ? ArgumentHelper.GetReferenceIdArgument() : "");
            Log(openedAppLog);
            return openedAppLog;
        }

        public void LogCanInteract(OpenedAppLog openedAppLog, bool coldStart)
        {
            // TimeSpent is the number of seconds since openedAppLog was created, computed now. For
            // an open at 10.0 s and this call at 12.5 s, it would be "2.5".
            Log(new CanInteractLog(openedAppLog, coldStart));
        }

        public void LogEndingEventLog(BeginningEventLog beginningEventLog, string eventName)
        {
            Log(new EndingEventLog(eventName, beginningEventLog));
        }

        public void LogPerformanceData(Dictionary<string, object> perfData)
        {
            Log(new PerformanceLog(perfData));
        }

        public void LogHardwareData(Dictionary<string, object> hardwareData)
        {
            Log(new HardwareDataLog(hardwareData));
        }

        public void LogUpdateAvailable()
        {
            Log(new UpdateLog(UpdateLog.UpdateStepEnum.update_available));
        }

        public void LogUpdateDownloaded()
        {
            Log(new UpdateLog(UpdateLog.UpdateStepEnum.update_downloaded));
        }

        public void LogUpdateInitiated()
        {
            // Unlike the other update steps, this one is sent synchronously on the calling thread
            // instead of waiting in the queue for a batch.
            Log(new UpdateLog(UpdateLog.UpdateStepEnum.update_initiated), true);
        }

        public void LogHomeClicked()
        {
            Log(new ControlUsedLog(ControlUsedLog.ControlsEnum.home));
        }

        public void LogLogOutButtonClicked()
        {
            Log(new ControlUsedLog(ControlUsedLog.ControlsEnum.logout));
        }

        public void LogGameClickedInSearchTypeAhead(string appId, string searchText)
        {
            Log(new GameClickedInSearchTypeAheadLog(appId, searchText));
        }

        public void LogGameShortcutUsed(string appId, string fbsource, bool appWasAlreadyOpen)
        {
            Log(new GameShortcutUsedLog(appId, fbsource, appWasAlreadyOpen));
        }

        public void LogGameShortcutCreated(string appId)
        {
            Log(new GameShortcutCreatedLog(appId));
        }

        public void LogFlashNotInstalled()
        {
            Log(new FlashNotInstalledLog());
        }

        public void LogLoggedIn()
        {
            Log(new LoggedInLog(ArgumentHelper.GetReferenceIdArgument()));
        }

        public void LogLoadError(CefErrorCode errorCode)
        {
            Log(new LoadErrorLog(errorCode));
        }

        public void LogSearchTypeAheadFocused()
        {
            Log(new ControlUsedLog(ControlUsedLog.ControlsEnum.search));
        }

        public void LogRefreshPageClicked()
        {
            Log(new ControlUsedLog(ControlUsedLog.ControlsEnum.refreshPage));
        }

        public void LogNativeGameState(string state, string appID)
        {
            Log(new NativeGameStateLog(state, appID));
        }

        /// <summary>
        /// This overload also fills DownloadType; the two-argument form leaves it null.
        /// </summary>
        public void LogNativeGameState(string state, string appID, string downloadType)
        {
            Log(new NativeGameStateLog(state, appID, downloadType));
        }

        public void LogNotificationToast(string appID, string action)
        {
            Log(new NotificationToastLog(appID, action));
        }

        public void LogFeedback(string feedbackType, string feedbackText)
        {
            // Posts through GraphRequest to the user's "bugs" edge with the ArcadeAccessToken, not
            // to the logging endpoint. Every value is added as a request parameter.
            var request = new GraphRequest(string.Format("/{0}/bugs", ProfileInformation.UserId), GraphRequestMethod.Post,
                SingletonBase<AccessTokenManager>.Instance.ArcadeAccessToken);
            request.AddParameter("user_identifier", ProfileInformation.UserId);
            request.AddParameter("config_id", FlytrapConfigID);
            request.AddParameter("client_time", TimeUtilities.UnixTimeNow.ToString());
            // metadata is a JSON object of two strings, with the free text under description and
            // feedbackType under misc_info.
            request.AddParameter("metadata", JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "description", feedbackText },
                { "misc_info", feedbackType }
            }));

            string logListString;
            // Serialized under the lock because AddLogToList may change the list from another
            // thread, and enumerating a LinkedList while it changes throws.
            lock (_feedbackLogListLock)
            {
                logListString = FeedbackLog.SerializeLogList(_feedbackLogList);
            }
            // The trace is attached as a data URI text file: the UTF-8 bytes are Base64-encoded
            // and prefixed with "data:text/plain;base64,". An empty trace yields only the prefix.
            var logListStringEncoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(logListString));
            request.AddParameter("encoded_files", JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                { "desktop_app_log.txt", "data:text/plain;base64," + logListStringEncoded }
            }));

            // If the Flytrap API call fails, fall back to regular logging
            // But only if it fails: if we log unconditionally, we'll end up duplicating the message
            request.RequestFailed += (graphRequest, ex) =>
            {
                SingletonBase<LoggingManager>.Instance.LogException(ex);
                FeedbackLog feedbackLog;
                lock (_feedbackLogListLock)
                {
                    // The fallback record serializes the trace again at failure time. It can
                    // therefore include records added after the request was sent, such as the
                    // exception logged just above.
                    feedbackLog = new FeedbackLog(feedbackType, feedbackText, _feedbackLogList);
                }
                Log(feedbackLog);
            };
            // Returns without waiting. Success produces nothing further here; only RequestFailed
            // triggers more logging.
            request.RunAsync();
        }

        public void LogRenderProcessTerminated(string url)
        {
            Log(new RenderProcessTerminatedLog(url));
        }

        public void LogFeedDialog(string appId, string to, string link, string source)
        {
            Log(new FeedDialogLog(appId, to, link, source));
        }

        private void DebugLog(LogBase log)
        {
            // Serialization sits outside the try, so a serialization exception reaches Log's
            // caller, unlike the file failures below.
            string serializeObject = JsonConvert.SerializeObject(log);

            try
            {
                if (_localLogFilePath == null)
                {
                    string ticks = DateTime.UtcNow.Ticks.ToString();
                    // The file name is "local" followed by the current UTC tick count, placed in
                    // the executable's directory.
                    _localLogFilePath = Path.Combine(FileHelper.ExecutableDirectory, string.Format("local{0}.log", ticks));
                }

                lock (_localLogLock)
                {
                    // Each entry is a header line with UTC time and event name, followed by the
                    // JSON on its own line.
                    File.AppendAllText(_localLogFilePath, string.Format("{0} {1}\r\n{2}\r\n", DateTime.UtcNow, log.Event, serializeObject));
                }
            }
            catch
            { }
        }

        protected string GetRequestBody(LogBase log)
        {
            string serializeObject = JsonConvert.SerializeObject(log);
            serializeObject = UriHelper.EscapeDataString(serializeObject);
            // The JSON is encoded once with EscapeDataString, then the whole "event=...&value=..."
            // string goes through EscapeUriString. The event name passes only through that second
            // call.
            return UriHelper.EscapeUriString("event=" + log.Event + "&value=" + serializeObject);
        }

        protected virtual void Log(LogBase log, bool blocking = false)
        {
            // A null record is ignored before any debug write, upload or trace entry.
            if (log == null)
            {
                return;
            }

            if (EnvironmentHelper.IsDebug)
            {
                DebugLog(log);
            }

            if (blocking)
            {
                // Without a network, a blocking record is dropped and the method returns before
                // AddLogToList, so the record never appears in the feedback trace.
                if (!RequestHelper.NetworkAvailable)
                {
                    return;
                }

                // Blocking sends use WebRequest, while batches use CefWebRequest; both carry the
                // user agent and CSRF token. Upload failures are swallowed, so a blocking record
                // is tried once.
                using (var request = new WebRequest(RequestBuilder.UserAgent).WithDTSGToken(RequestBuilder.CSRFToken))
                {
                    try
                    {
                        request.UploadString(RequestHelper.LoggingUrl, GetRequestBody(log));
                    }
                    catch
                    { }
                }
            }
            else
            {
                lock (_logQueueLock)
                {
                    _logQueue.Add(log);
                    if (_logQueue.Count >= MaxLogQueueCount)
                    {
                        // The flush is scheduled while this lock is held, and its worker must take
                        // the same lock, so the record just added goes into that batch. Other
                        // records may join before the worker gets the lock.
                        FlushLogQueueAsync();
                    }
                }
            }

            // Reached for every queued record, and for blocking records that had a network,
            // whether or not their upload succeeded.
            AddLogToList(log);
        }

        private void AddLogToList(LogBase log)
        {
            lock (_feedbackLogListLock)
            {
                // An equality test is enough because this is the only place the list grows. At 25
                // entries, the oldest at the tail is removed before the new one goes to the head,
                // so the count stays at 25.
                if (_feedbackLogList.Count == MaxLogListCount)
                {
                    _feedbackLogList.RemoveLast();
                }
                _feedbackLogList.AddFirst(log);
            }
        }

        public void LogAppClosed(BeginningEventLog beginningEventLog, string eventName)
        {
            LogEndingEventLog(beginningEventLog, eventName);
            // Queues the ending record, then flushes synchronously on the calling thread. When the
            // network is available, the closing event and anything else queued are sent before
            // this returns.
            FlushLogQueue();
        }

        public EnterFullscreenLog LogEnterFullscreen()
        {
            // Returned so the caller can pass it to LogLeaveFullscreen, which measures the
            // fullscreen duration.
            var enterFullscreenLog = new EnterFullscreenLog();
            Log(enterFullscreenLog);
            return enterFullscreenLog;
        }

        public void LogLeaveFullscreen(EnterFullscreenLog enterFullscreenLog)
        {
            Log(new LeaveFullscreenLog(enterFullscreenLog));
        }

        public void LogTookScreenshot(string appId)
        {
            Log(new TookScreenshotLog(appId));
        }
        
        public void LogLivestreamState(string appId, string state, string message = null)
        {
            Log(new LivestreamStateLog(appId, state, message));
        }

        private void FlushLogQueueAsync()
        {
            // Runs FlushLogQueue on a pool thread with null state, so neither the timer nor the
            // size threshold waits for the upload.
            ThreadPool.QueueUserWorkItem(FlushLogQueue);
        }

        private void FlushLogQueue(object state = null)
        {
            // Count is read before the lock only as a quick exit. While the network is
            // unavailable, records stay queued and later ones keep adding to the queue until a
            // flush goes through.
            if (_logQueue.Count == 0 || !RequestHelper.NetworkAvailable)
            {
                return;
            }

            lock (_logQueueLock)
            {
                // The lock is held across serialization and upload, so Log callers on other
                // threads wait until this batch completes.
                using (var request = new CefWebRequest(RequestBuilder.UserAgent, new[] { RequestHelper.LoggingUrl }).WithDTSGToken(RequestBuilder.CSRFToken))
                {
                    try
                    {
                        // The whole queue is sent as one JSON array under the single "events" key,
                        // escaped in the same two steps as GetRequestBody. Ten queued records
                        // become one request.
                        string text = JsonConvert.SerializeObject(_logQueue);
                        text = UriHelper.EscapeDataString(text);
                        text = UriHelper.EscapeUriString("events=" + text);
                        request.UploadString(RequestHelper.LoggingUrl, text);
                        _logQueue.Clear();
                    }
                    catch
                    {
                        // A batch that cannot be sent is dropped, so the queue does not grow for good.
                        _logQueue.Clear();
                    }
                }
            }
        }

        /// <summary>
        /// Base of every record. Json.NET writes its public fields and properties, so each
        /// subclass's public members become the payload, while the non-public timestamp and
        /// blocking flag stay out.
        /// </summary>
        public class LogBase
        {
            [JsonProperty]
            public string Event { get; set; }

            [JsonProperty]
            public static string DeviceGUID
            {
                get
                {
                    return RequestHelper.DeviceGuid;
                }
            }

            [JsonProperty]
            public static string Version { get; set; }

            [JsonProperty]
            public string UnixTimeStamp { get { return _unixTimeStamp; } }

            protected DateTime _timestamp;
            private readonly string _unixTimeStamp;
            private bool _blocking;

            public LogBase(string eventName)
            {
                Event = eventName;
                _timestamp = SystemTime.Now();
                // Seconds since the Unix epoch as text; SystemTime.Now gives UTC by default. A
                // record made 90.5 s after the epoch reads "90.5", and the invariant culture keeps
                // the dot whatever the locale.
                TimeSpan unixSeconds = _timestamp - new DateTime(1970, 1, 1, 0, 0, 0);
                _unixTimeStamp = unixSeconds.TotalSeconds.ToString(CultureInfo.InvariantCulture);
            }

            public bool IsBlocking()
            {
                return _blocking;
            }

            public void SetBlocking(bool blocking)
            {
                _blocking = blocking;
            }

            public DateTime GetTimestamp()
            {
                return _timestamp;
            }
        }

        protected class ExceptionLog : LogBase
        {
            public string StackTrace { get; set; }
            public string MD5 { get; set; }
            public string Caught { get; set; }

            public ExceptionLog(string stackTrace, string md5, bool caught)
                : base(caught ? "games_desktop_caught_exception" : "games_desktop_uncaught_exception")
            {
                StackTrace = stackTrace;
                MD5 = md5;
                Caught = caught ? "1" : "0";
            }
        }

        protected class MainFrameUrlLog : LogBase
        {
            public string Url { get; set; }
            public string Whitelisted { get; set; }

            public MainFrameUrlLog(string url, bool whitelisted)
                : base("games_desktop_main_frame_url")
            {
                Url = url;
                Whitelisted = whitelisted ? "1" : "0";
            }
        }

        public abstract class BeginningEventLog : LogBase
        {
            protected BeginningEventLog(string eventName)
                : base(eventName)
            {
            }

            public string GetElapsedTimeInSeconds()
            {
                // Seconds from this record's creation timestamp to the current UTC clock, as
                // invariant-culture text. A record created at 12:00:00 and read at 12:00:03.25
                // gives "3.25".
                return (DateTime.UtcNow).Subtract(_timestamp).TotalSeconds.ToString(CultureInfo.InvariantCulture);
            }
        }

        public class EndingEventLog : LogBase
        {
            public string TimeSpent;

            public EndingEventLog(string eventName, BeginningEventLog beginningEventLog)
                : base(eventName)
            {
                // Captured once at construction, so the duration ends when the ending record is
                // created, not when it is sent. A null beginningEventLog throws here.
                TimeSpent = beginningEventLog.GetElapsedTimeInSeconds();
            }
        }

        public class CanInteractLog : EndingEventLog
        {
            public string ColdStart;

            public CanInteractLog(OpenedAppLog beginningEventLog, bool coldStart)
                : base("games_desktop_can_interact", beginningEventLog)
            {
                // Flags are sent as "1" or "0" strings, as in the other records.
                ColdStart = coldStart ? "1" : "0";
            }
        }

        public class OpenedAppLog : BeginningEventLog
        {
            public string ColdStart;
            public string fb_source_override;

            public OpenedAppLog(bool coldStart, string reference)
                : base("games_desktop_opened_app")
            {
                ColdStart = coldStart ? "1" : "0";
                fb_source_override = reference;
            }
        }

        public class EnterFullscreenLog : BeginningEventLog
        {
            public EnterFullscreenLog()
                : base("games_desktop_enter_fullscreen")
            {
            }
        }

        public class LeaveFullscreenLog : EndingEventLog
        {
            public LeaveFullscreenLog(EnterFullscreenLog enterFullscreenLog)
                : base("games_desktop_leave_fullscreen", enterFullscreenLog)
            {
            }
        }

        public class TookScreenshotLog : LogBase
        {
            public string AppId { get; }
            public TookScreenshotLog(string appId)
                : base("games_desktop_took_screenshot")
            {
                AppId = appId;
            }
        }

        protected class UpdateLog : LogBase
        {
            public enum UpdateStepEnum
            {
                update_available,
                update_downloaded,
                update_initiated,
                update_finished
            }

            public string UpdateStep { get; set; }

            public UpdateLog(UpdateStepEnum updateStep)
                : base("games_desktop_update_step")
            {
                // Sends the enum member's name, so update_downloaded becomes the string
                // "update_downloaded".
                UpdateStep = updateStep.ToString();
            }
        }

        protected class ControlUsedLog : LogBase
        {
            public enum ControlsEnum
            {
                home,
                search,
                logout,
                refreshPage
            }

            public string Control { get; set; }

            public ControlUsedLog(ControlsEnum control)
                : base("games_desktop_control_used")
            {
                // Sends the enum member's name, so refreshPage is sent as "refreshPage".
                Control = control.ToString();
            }
        }

        /// <summary>
        /// Same event and the same "search" control value as a plain search control record; it adds
        /// no fields.
        /// </summary>
        protected class SearchTypeAheadClickedLog : ControlUsedLog
        {
            public SearchTypeAheadClickedLog()
                : base(ControlsEnum.search)
            {
            }
        }

        protected class GameClickedInSearchTypeAheadLog : ControlUsedLog
        {
            /// <summary>
            /// Shares the games_desktop_control_used event and the "search" control with the focus
            /// record. Only these two extra fields tell them apart.
            /// </summary>
            public string AppID { get; set; }
            public string SearchText { get; set; }

            public GameClickedInSearchTypeAheadLog(string appId, string searchText)
                : base(ControlsEnum.search)
            {
                AppID = appId;
                SearchText = searchText;
            }
        }

        public class GameShortcutUsedLog : LogBase
        {
            /// <summary>
            /// String constants callers can pass as the fbsource argument.
            /// </summary>
            public const string DesktopShortcutFBSource = "games_desktop_shortcut";
            public const string StartmenuShortcutFBSource = "games_desktop_start_menu_shortcut";

            public string AppID { get; set; }
            public string AppWasAlreadyOpen { get; set; }
            public string FBSource { get; set; }

            public GameShortcutUsedLog(string appId, string fbsource, bool appWasAlreadyOpen)
                : base("click")
            {
                AppID = appId;
                AppWasAlreadyOpen = appWasAlreadyOpen ? "1" : "0";
                FBSource = fbsource;
            }
        }

        protected class GameShortcutCreatedLog : LogBase
        {
            public string AppID;

            public GameShortcutCreatedLog(string appId)
                : base("games_desktop_game_shortcut_created")
            {
                AppID = appId;
            }
        }

        protected class FlashNotInstalledLog : LogBase
        {
            public FlashNotInstalledLog()
                : base("games_desktop_flash_not_installed")
            {
            }
        }

        protected class LoggedInLog : LogBase
        {
            public string fb_source_override;

            public LoggedInLog(string reference)
                : base("games_desktop_logged_in")
            {
                fb_source_override = reference;
            }
        }

        protected class PerformanceLog : LogBase
        {
            public Dictionary<string, object> PerformanceData;

            public PerformanceLog(Dictionary<string, object> performanceData)
                : base("games_desktop_system_performance")
            {
                // The caller's dictionary is kept by reference and serialized only when the record
                // is sent. Changes the caller makes before a flush appear in the payload.
                PerformanceData = performanceData;
            }
        }

        protected class HardwareDataLog : LogBase
        {
            public Dictionary<string, object> HardwareData;

            public HardwareDataLog(Dictionary<string, object> hardwareData)
                : base("games_desktop_hardware_data")
            {
                HardwareData = hardwareData;
            }
        }

        protected class FeedbackLog : LogBase
        {
            public string FeedbackType;
            public string Feedback;
            public string LogTrace;

            public FeedbackLog(string feedbackType, string feedbackText, IEnumerable<LogBase> logList)
                : base("games_desktop_feedback")
            {
                FeedbackType = feedbackType;
                Feedback = feedbackText;
                // The trace is serialized at once, so this record keeps a snapshot while the live
                // list keeps changing.
                LogTrace = SerializeLogList(logList);
            }

            public static string SerializeLogList(IEnumerable<LogBase> logList)
            {
                var stringBuilder = new StringBuilder();
                foreach (var log in logList)
                {
                    string text = JsonConvert.SerializeObject(log);
                    // Each entry is the timestamp in the current culture's default format and the
                    // event name, then the JSON, then a blank line. An empty list gives an empty
                    // string.
                    stringBuilder.Append(string.Format("{0} {1}\r\n{2}\r\n\n", log.GetTimestamp(), log.Event, text));
                }
                return stringBuilder.ToString();
            }
        }

        protected class RenderProcessTerminatedLog : LogBase
        {
            public string Url { get; set; }

            public RenderProcessTerminatedLog(string url)
                : base("games_desktop_render_process_terminated")
            {
                Url = url;
            }
        }

        protected class LoadErrorLog : LogBase
        {
            public string ErrorCode { get; set; }

            public LoadErrorLog(CefErrorCode errorCode)
                : base("games_desktop_load_error")
            {
                // Sends the CefErrorCode member name as text, not its numeric value.
                ErrorCode = errorCode.ToString();
            }
        }

        protected class NativeGameStateLog : LogBase
        {
            public string AppID { get; set; }
            public string State { get; set; }
            public string DownloadType { get; set; }

            public NativeGameStateLog(string state, string appID)
                : base("games_desktop_native_game_state")
            {
                AppID = appID;
                State = state;
            }

            public NativeGameStateLog(string state, string appID, string downloadType)
                : base("games_desktop_native_game_state")
            {
                AppID = appID;
                State = state;
                DownloadType = downloadType;
            }
        }

        protected class NotificationToastLog : LogBase
        {
            public string AppID { get; set; }
            public string Action { get; set; }

            public NotificationToastLog(string appID, string action)
                : base("games_desktop_toast_event")
            {
                AppID = appID;
                Action = action;
            }
        }

        protected class FeedDialogLog : LogBase
        {
            public string AppId { get; set; }
            public string RedirectUri { get; set; }
            public string To { get; set; }
            public string Link { get; set; }
            public string Source { get; set; }
            /// <summary>
            /// Name, Caption, Description, Picture and RedirectUri are not set by the constructor,
            /// so they serialize as null unless assigned afterwards.
            /// </summary>
            public string Name { get; set; }
            public string Caption { get; set; }
            public string Description { get; set; }
            public string Picture { get; set; }

            public FeedDialogLog(string appId, string to, string link, string source)
                : base("games_desktop_feed_dialog")
            {
                AppId = appId;
                To = to;
                Link = link;
                Source = source;
            }
        }

        protected class LivestreamStateLog : LogBase
        {
            public string AppId { get; set; }
            public string State { get; set; }
            public string Message { get; set; }

            public LivestreamStateLog(string appId, string state, string message)
                : base("games_desktop_live_state")
            {
                AppId = appId;
                State = state;
                // Message is null when LogLivestreamState is called without its optional argument.
                Message = message;
            }
        }
    }

    public static class SystemTime
    {
        /// <summary>
        /// A replaceable clock for LogBase creation timestamps. Assigning another delegate changes
        /// the UnixTimeStamp of every record created afterwards.
        /// </summary>
        public static Func<DateTime> Now = () => DateTime.UtcNow;
    }
}
