using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;

namespace AlveVik
{
    /// <summary>
    /// This class is responsible for managing the notification service, a polling mechanism
    /// used to display Facebook pop-up style notifications within the Gameroom client. This
    /// polling system will make its first attempt to find a notification 2 minutes after 
    /// the start of the service, and will then check again every 10 minutes, slowing down
    /// when notifications are closed without being clicked. The purpose of this is so that
    /// any notification existent at the client's creation time will be seen, rather than
    /// overlooked due to having occurred before the service started.
    /// </summary>
    internal class NotificationManager : SingletonBase<NotificationManager>
    {
        private readonly ToastWindow toastWindow;
        private System.Windows.Forms.Timer pollingTimer;

        private const int InitialTimerIntervalInMilliseconds = 600000;
        private const int TimerDelayOnStart = 120000;
        
        public long CurrentTimerInterval = TimerDelayOnStart;
        
        public int TimerIntervalModificationOnImplicitClose = 2;
        public int TimerIntervalModificationOnExplicitClose = 3;
        public int MaxTimeBetweenNotifications = 86400000;

        public NotificationManager()
        {
            toastWindow = new ToastWindow();
        }

        public void StartService()
        {
            pollingTimer = new System.Windows.Forms.Timer();
            pollingTimer.Tick += (sender, e) => { OnTimerTick(); };
            pollingTimer.Interval = TimerDelayOnStart;
            pollingTimer.Start();
        }
        
        private void OnTimerTick()
        {
            FetchNotification();
            ResetTimerValue(Math.Max(CurrentTimerInterval, InitialTimerIntervalInMilliseconds));
        }

        // Successful notification clicks should reset the timer.
        public void SignalNotificationClick()
        {
            ResetTimerValue(InitialTimerIntervalInMilliseconds);
        }

        // Notifications that were closed automatically should slow the timer down to a reasonable pace.
        public void SignalImplicitNotificationClose()
        {
            ResetTimerValue(CurrentTimerInterval * TimerIntervalModificationOnImplicitClose);
        }

        // If the user intentionally closed the notification, we should be efficient and wait even longer.
        public void SignalExplicitNotificationClose()
        {
            ResetTimerValue(CurrentTimerInterval * TimerIntervalModificationOnExplicitClose);
        }

        public void ResetTimerValue(long newValue)
        {
            newValue = Math.Min(Math.Max(newValue, TimerDelayOnStart), MaxTimeBetweenNotifications);
            
            CurrentTimerInterval = newValue;
            
            pollingTimer.Stop();
            pollingTimer.Interval = (int)CurrentTimerInterval;
            pollingTimer.Start();
        }

        public void FetchNotification()
        {
            string url = RequestHelper.NotificationDataUrl;
            
            AsyncRenderNotificationFromEndpoint(url);
        }

        public void GameDownloadFinished(string appId)
        {
            string url = new UriBuilder(RequestHelper.GameDownloadedToastContentUrl)
                .SetQueryParameter("app_id", appId)
                .ToString();

            AsyncRenderNotificationFromEndpoint(url);
        }

        public void ArcadeUpdateAvailable()
        {
 	        string url = new UriBuilder(RequestHelper.ArcadeUpdateAvailableToastContentUrl).ToString();
            
            AsyncRenderNotificationFromEndpoint(url);
        }

        private void AsyncRenderNotificationFromEndpoint(string uri)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                RenderNotificationFromEndpoint(uri);
            });
        }

        private void RenderNotificationFromEndpoint(string uri)
        {
            string content = null;
            
            try
            {
                using (var request = new CefWebRequest(RequestBuilder.UserAgent, uri))
                {
                    content = request.DownloadStringWithRetries(uri);

                    if (string.IsNullOrEmpty(content))
                    {
                        return;
                    }

                    int firstBraceIndex = content.IndexOf('{');
                        
                    if (firstBraceIndex < 0)
                    {
                        return;
                    }

                    content = content.Substring(firstBraceIndex);

                    var response = JsonConvert.DeserializeObject<Dictionary<string, string>>(content);
                    bool hasContentText = response.TryGetValue("content_text", out string contentText);
                    bool hasProfilePicture = response.TryGetValue("profile_pic", out string profilePicture);
                    response.TryGetValue("app_id", out var appId);
                    response.TryGetValue("app_request_ids", out var appRequestIds);

                    // Only render notifications for valid profile picture and content text
                    if (hasContentText && hasProfilePicture)
                    {
                        RenderNotification("ValraRo", contentText, appId, profilePicture, appRequestIds);
                    }
                }
            }
            catch (JsonReaderException jsonException)
            {
                var message = $"Parsing JSON from system notification failed, response was: {content}";
                var exception = new Exception(message, jsonException);
                SingletonBase<LoggingManager>.Instance.LogException(exception, true);
            }
            catch (Exception exception)
            {
                SingletonBase<LoggingManager>.Instance.LogException(exception, true);
            }
        }

        public void RenderNotification(string titleText, string bodyText, string appId, string imageUrl, string appRequestIds)
        {
            if (GameEnvironment.InGame)
            {
                // Do not notify users of whatever we stumble upon in game; stay focused!
                return;
            }
            
            toastWindow.BeginInvoke(new Action(() =>
            {
                toastWindow.RenderNotification(titleText, bodyText, appId, imageUrl, appRequestIds);
            }));
        }
    }
}
