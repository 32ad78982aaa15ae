/*
 * Receives calls from the hosted pages that hand settings and identity data to the client: GK
 * values, translations, the access token, the CSRF token and profile details. Each method stores
 * what it gets in a singleton or static property, and provideProfileInformation may also raise
 * DownloadAndScheduleInstall.
 */
using System;
using System.Collections.Generic;

namespace AlveVik
{
    /// <summary>
    /// This class manages the bindings that can be called to perform actions that
    /// interact with the C#/.NET windows client.
    /// </summary>
    public class SystemJSBridgeManager
    {
        public event EventHandler DownloadAndScheduleInstall;
        
        public void flashNotInstalled()
        {
            SingletonBase<LoggingManager>.Instance.LogFlashNotInstalled();
            // Logs first, then stops the main form from hiding on close.
            MainForm.AllowHideOnClose = false;
        }

        public void setGK(IDictionary<string, object> data = null)
        {
            if (data == null)
            {
                return;
            }
            
            foreach (var item in data)
            {
                // Each value is cast to bool, so every entry must hold a boxed bool; keys are
                // added one at a time.
                SingletonBase<GKManager>.Instance.AddGK(item.Key, (bool)item.Value);
            }
        }

        public void setLocalGK(IDictionary<string, object> data = null)
        {
            // Unlike setGK, the dictionary, null included, goes straight to GKManager.
            SingletonBase<GKManager>.Instance.AddLocalGKs(data);
        }
        
        public void setAccessToken(string accessToken)
        {
            SingletonBase<AccessTokenManager>.Instance.ArcadeAccessToken = accessToken;
        }

        public void setSecurityData(IDictionary<string, object> data = null)
        {
            object csrfToken = null;
            data?.TryGetValue("csrf_token", out csrfToken);
            // A missing token or null data sets CSRFToken to null, clearing any earlier value.
            RequestBuilder.CSRFToken = csrfToken?.ToString();
        }

        public void provideFBT(IDictionary<string, object> data = null)
        {
            SingletonBase<FBTManager>.Instance.ProvideTranslations(data);
        }

        public void provideLocalFBT(IDictionary<string, object> data = null)
        {
            SingletonBase<FBTManager>.Instance.ProvideLocalTranslations(data);
        }

        public void provideProfileInformation(IDictionary<string, object> data = null)
        {
            // HandleLoggedIn runs before the profile fields are stored; only a true result raises
            // DownloadAndScheduleInstall.
            if (RequestHelper.HandleLoggedIn())
            {
                DownloadAndScheduleInstall?.Invoke(this, EventArgs.Empty);
            }

            object userId = null;
            data?.TryGetValue("user_id", out userId);
            // An absent user_id, like an absent logout_url below, stores null and overwrites what
            // was there.
            ProfileInformation.UserId = userId?.ToString();
            
            object logoutUrl = null;
            data?.TryGetValue("logout_url", out logoutUrl);
            ProfileInformation.LogOutUrl = logoutUrl?.ToString();
        }
    }
}
