/*
 * Posts app-event records to the activities endpoint of an app id and tracks one process-wide
 * activation session. ActivateApp logs an activate event with a fresh session GUID at once if the
 * arcade token is registered, or else waits for AccessTokenManager to raise ArcadeAccessTokenSet.
 * DeactivateApp then logs a deactivate event carrying the session length in seconds, or cancels an
 * activation that is still waiting. The static fields sessionId, activationTime, activated and
 * activationHandler hold that session state across instances. Each log call builds a one-element
 * JSON array payload and sends it without waiting, and a failure only reaches the log file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AlveVik
{
    class CustomAppEvents
    {
        private readonly string appId;
        private readonly string accessToken;
        private readonly bool applicationTrackingEnabled;
        private readonly bool advertiserTrackingEnabled;

        private const string FBActivateAppEventString = "fb_mobile_activate_app";
        private const string FBDeactivateAppEventString = "fb_mobile_deactivate_app";

        /// <summary>
        /// Set on each activation and cleared on deactivation, so the activate and deactivate
        /// events of one session carry the same id.
        /// </summary>
        private static string sessionId;
        private static DateTime activationTime;
        /// <summary>
        /// True from a completed DoActivateApp until the next DeactivateApp; it stops a second
        /// activate event inside one session.
        /// </summary>
        private static bool activated = false;

        /// <summary>
        /// Non-null only while an activation is waiting for the arcade token, so it also serves as
        /// the pending flag that ActivateApp and DeactivateApp check.
        /// </summary>
        private static AccessTokenManager.AccessTokenChanged activationHandler;

        public CustomAppEvents(string appId, string accessToken) :
            this(appId, accessToken, false, false)
        {
        }

        public CustomAppEvents(
            string appId,
            string accessToken,
            bool applicationTrackingEnabled,
            bool advertiserTrackingEnabled)
        {
            this.appId = appId;
            this.accessToken = accessToken;
            this.applicationTrackingEnabled = applicationTrackingEnabled;
            this.advertiserTrackingEnabled = advertiserTrackingEnabled;
        }

        /// <summary>
        /// The token is read when this is called, so an instance built before the token exists
        /// holds null, and GraphRequest.Run then raises RequestFailed instead of sending.
        /// </summary>
        public static CustomAppEvents GetGameroomCustomAppEvent()
        {
            return new CustomAppEvents(AppConstants.AppId, AccessTokenManager.Instance.ArcadeAccessToken, true, true);
        }

        public static void ActivateApp()
        {
            // Both early returns make repeated calls harmless: an active session or one pending
            // subscription means nothing more is started.
            if (activated)
            {
                return;
            }

            if (activationHandler != null)
            {
                return;
            }

            if (AccessTokenManager.Instance.IsArcadeAccessTokenRegistered)
            {
                DoActivateApp();
            }
            else
            {
                // The handler unsubscribes itself and clears the field after the first token set,
                // so a later token change cannot start a second session.
                activationHandler = (manager, accessToken) =>
                {
                    DoActivateApp();
                    manager.ArcadeAccessTokenSet -= activationHandler;
                    activationHandler = null;
                };

                AccessTokenManager.Instance.ArcadeAccessTokenSet += activationHandler;
            }
        }

        private static void DoActivateApp()
        {
            activated = true;
            sessionId = Guid.NewGuid().ToString();

            GetGameroomCustomAppEvent().Log(FBActivateAppEventString, null, sessionId, Application.ProductVersion);
            // The start time is taken here, and DeactivateApp subtracts it to get the session
            // length.
            activationTime = DateTime.UtcNow;
        }

        public static void DeactivateApp()
        {
            if (activated)
            {
                activated = false;
                // Example: deactivating 150 seconds after activation gives 150.0, which is sent as
                // _valueToSum.
                double appLifeSeconds = (DateTime.UtcNow - activationTime).TotalSeconds;

                var eventParams = new Dictionary<string, object>
                {
                    { "_valueToSum", appLifeSeconds },
                };

                GetGameroomCustomAppEvent().Log(FBDeactivateAppEventString, eventParams, sessionId, Application.ProductVersion);
                sessionId = null;
            }
            else if (activationHandler != null)
            {
                // Activation was still waiting for the token; unsubscribing stops a token that
                // arrives later from starting a session after deactivation.
                AccessTokenManager.Instance.ArcadeAccessTokenSet -= activationHandler;
                activationHandler = null;
            }
        }

        public void Log(string eventName, Dictionary<string, object> extras)
        {
            DoLog(eventName, extras, null, null);
        }

        private void Log(string eventName)
        {
            DoLog(eventName, null, null, null);
        }

        private void Log(string eventName, Dictionary<string, object> extras, string sessionId, string appVersion)
        {
            DoLog(eventName, extras, sessionId, appVersion);
        }

        /// <summary>
        /// All fields go as form parameters of a POST; the tracking flags are encoded as "1" or "0"
        /// and custom_events holds the JSON built below.
        /// </summary>
        private void DoLog(string eventName, Dictionary<string, object> extras, string sessionId, string appVersion)
        {
            GraphRequest request = new GraphRequest(CustomAppEventsPath, GraphRequestMethod.Post, accessToken);
            request.AddParameter("event", "CUSTOM_APP_EVENTS");
            request.AddParameter("application_tracking_enabled", applicationTrackingEnabled ? "1" : "0");
            request.AddParameter("advertiser_tracking_enabled", advertiserTrackingEnabled ? "1" : "0");
            request.AddParameter("custom_events", BuildCustomEventsPayload(eventName, extras, sessionId, appVersion));
            request.AddParameter("attribution", RequestHelper.DeviceGuid);

            // Don't let activation request or custom app event request faults affect other calls, just log to file
            request.RequestFailed += (graphRequest, ex) => LoggingManager.Instance.LogException(ex);
            // Queued on the thread pool, so the caller returns at once and never sees the
            // response.
            request.RunAsync();
        }

        /// <summary>
        /// Example: event fb_mobile_activate_app with session s and version v gives
        /// [{"_eventName":"fb_mobile_activate_app","_logTime":&lt;unix
        /// time&gt;,"_appVersion":"v","_session_id":"s"}].
        /// </summary>
        private string BuildCustomEventsPayload(string eventName, Dictionary<string, object> extras, string sessionId, string appVersion)
        {
            var eventParams = new Dictionary<string, object>()
            {
                { "_eventName", eventName },
                { "_logTime", TimeUtilities.UnixTimeNow },
            };

            if (appVersion != null)
            {
                eventParams["_appVersion"] = appVersion;
            }

            if (sessionId != null)
            {
                eventParams["_session_id"] = sessionId;
            }

            if (extras != null)
            {
                foreach (var pair in extras)
                {
                    // Extras are copied last, so a key with the same name, even _eventName or
                    // _logTime, overwrites the built-in value.
                    eventParams[pair.Key] = pair.Value;
                }
            }

            return JsonConvert.SerializeObject(new List<Dictionary<string, object>> { eventParams });
        }

        private string CustomAppEventsPath
        {
            get
            {
                // With appId 123 this gives /123/activities, which GraphRequest resolves against
                // its base URL.
                return string.Format("/{0}/activities", appId);
            }
        }
    }
}
