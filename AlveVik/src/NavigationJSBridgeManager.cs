/*
 * Exposes methods that the hosted pages call, passing nothing, a string, a callback object or a
 * dictionary of values. Most of them either raise one of the events declared below, so subscribers
 * do the work, or write static flags and singletons elsewhere in the client. Dictionary-driven
 * actions check their required keys with IsMissingData before reading them. The one stored
 * JavaScript callback is later fired through CallConnectionErrorCallback.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CefSharp;

namespace AlveVik
{
    /// <summary>
    /// This class manages the bindings that can be called to perform actions that
    /// interact with the html/js of the host websites
    /// </summary>
    public class NavigationJSBridgeManager
    {
        public event EventHandler                  RefreshGame;
        public event EventHandler                  HideSplashScreen;
        public event EventHandler<StringEventArgs> SetStandaloneSecurityModel;
        public event EventHandler<PlayStandaloneGameEventArgs> PlayStandaloneGame;
        public event EventHandler                  Logout;
        public event EventHandler                  DebugCampfire;
        public event EventHandler                  DebugGenericGame;
        public event EventHandler<IntEventArgs> Zoom;

        /// <summary>
        /// Holds the last value given to provideConnectionErrorCallback; it is null until one
        /// arrives, or when that value was not a JavaScript callback.
        /// </summary>
        private IJavascriptCallback connectionErrorCallback;

        public void setCurrentGameID(IDictionary<string, object> data = null)
        {
            object id = null;

            object name = null;

            data?.TryGetValue("app_id", out id);

            data?.TryGetValue("app_name", out name);

            // A missing or null app_id resets the id to an empty string, e.g. a dictionary holding
            // only app_name "X" gives CurrentGameId "" and name "X".
            GameEnvironment.CurrentGameId = id?.ToString() ?? string.Empty;

            // The name is only overwritten when non-empty, so a missing or blank app_name keeps
            // the previously stored name.
            if (name != null
               && !name.ToString().Equals(string.Empty))
            {
                GameEnvironment.CurrentGameName = name.ToString();
            }
        }

        public void whitelistOrBlacklistURLs(IDictionary<string, object> data = null)
        {
             if (data == null)
             {
                return;
             }
             
             foreach (var item in data)
             {
                  // Each key is a URL; only the exact string "1" whitelists it, and any other
                  // value, such as "0" or null, blacklists it.
                  if ((string)item.Value == "1")
                  {
                      SingletonBase<WhitelistedUrls>.Instance.WhitelistUrl(item.Key);
                      continue;
                  }
                  SingletonBase<WhitelistedUrls>.Instance.BlacklistUrl(item.Key);
             }           
        }
        
        public void createShortcutWithData(IDictionary<string, object> data = null)
        {
            // All four keys must be present and non-null, otherwise nothing is created.
            if (IsMissingData(data, "name", "app_id", "app_picture_url", "app_picture_size"))
            {
                return;
            }
            
            // Shortcut creation runs on a thread-pool thread, so this call returns before the
            // shortcut exists.
            ThreadPool.QueueUserWorkItem(threadContext =>
            {
                // app_picture_size is unboxed straight to int, so the stored value must be a boxed
                // int.
                ShortcutManager.CreateShortcut(new GameInformation(data?["app_id"].ToString(),
                    data?["name"].ToString(),
                    data?["app_picture_url"].ToString(),
                    (int) data["app_picture_size"]));
            });
        }
        
        public void playCampfireStandaloneGame(IDictionary<string, object> data = null)
        {
      
            // Only these three keys are required; premium_product_id, engine and type are optional
            // and read separately below.
            if (IsMissingData(data, "app_id", "download_url", "version"))
            {
                return;
            }
            
            var gameId = data["app_id"].ToString();
            var version = data["version"].ToString();
            var downloadUrl = data["download_url"].ToString();
            var premiumProductId = data.GetValue<string>("premium_product_id");
            // The comparison is exact, so only the lowercase string "unity" marks a Unity game.
            var isUnityEngine = data.GetValue<string>("engine") == "unity";
            // type stays a string here; PlayStandaloneGameEventArgs turns it into a BundleType.
            var type = data.GetValue<string>("type");

            PlayStandaloneGame?.Invoke(this, new PlayStandaloneGameEventArgs(gameId, version, downloadUrl, premiumProductId, type, isUnityEngine));    
        }
        
        public void activateIgnoreWhitelist()
        {
            // Only sets MainView.IgnoreWhitelistOnce; the flags toggled by whitelistPopup and
            // unWhitelistPopup are left unchanged.
            MainView.IgnoreWhitelistOnce = true;
        }

        public void whitelistPopup()
        {
            // Both flags are set together here and cleared together in unWhitelistPopup, so they
            // stay in step.
            MelvaLixHandler.whitelistPopup = true;
            MainView.IgnoreWhitelistAlways = true;
        }

        public void unWhitelistPopup()
        {
            MelvaLixHandler.whitelistPopup = false;
            MainView.IgnoreWhitelistAlways = false;
        }
        
        public void logout()
        {
            Logout?.Invoke(this, EventArgs.Empty);
        }
        
        public void debugCampfire()
        {
            DebugCampfire?.Invoke(this, EventArgs.Empty);
        }

        public void debugGenericGame()
        {
            DebugGenericGame?.Invoke(this, EventArgs.Empty);
        }

        public void hideSplashScreen()
        {
            HideSplashScreen?.Invoke(this, EventArgs.Empty);
        }

        public void visitedLoginPage()
        {
            RequestHelper.HandleVisitedLoginPage();
        }
        
        public void provideConnectionErrorCallback(object callback)
        {
            // The as cast yields null for any other kind of object, and that null replaces any
            // earlier callback.
            connectionErrorCallback = callback as IJavascriptCallback;
        }

        public void refreshGame(IDictionary<string, object> data = null)
        {
            // data is accepted but ignored.
            RefreshGame?.Invoke(this, EventArgs.Empty);
        }

        public void zoom(IDictionary<string, object> data = null)
        {
            // zoomIn must be present and hold a boxed int; its value is forwarded unchanged in
            // IntEventArgs.
            var zoomIn = (int) data["zoomIn"];
            Zoom?.Invoke(this, new IntEventArgs(zoomIn));
        }

        public bool CallConnectionErrorCallback(bool networkNotAvailable)
        {
            // Passes networkNotAvailable to the stored callback through JSBridgeManager and
            // returns that helper's result.
            return JSBridgeManager.ExecuteCallbackIfValid(connectionErrorCallback, networkNotAvailable);
        }
        
        public void setCampfireStandaloneSecurityModel(string data)
        {
           // The string is forwarded as-is inside StringEventArgs.
           SetStandaloneSecurityModel?.Invoke(this, new StringEventArgs(data));
        }
       
        /// <summary>
        /// Returns true for a null dictionary, or as soon as a required key is absent or maps to
        /// null; e.g. app_id and download_url present but version missing returns true. With no
        /// required keys, any non-null dictionary passes.
        /// </summary>
        private static bool IsMissingData(IDictionary<string, object> data, params string[] requiredValues)
        {
            if (data == null)
            {
                return true;
            }

            foreach (var requiredValue in requiredValues)
            {
                if (!data.ContainsKey(requiredValue)
                    || data[requiredValue] == null)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
