/*
 * Receives calls from browser-side JavaScript and turns them into .NET events, logging or
 * callbacks. Most lowercase methods either raise an event for the host to handle or forward data
 * to a singleton manager. getAboutDialogInfo answers through a JavaScript callback with a JSON
 * string. Two callbacks are kept for later. provideOpenNotifTrayCallback stores its callback for
 * CallOpenNotifTrayCallback. provideUpdatePanelCallback stores its callback for
 * CallUpdatePanelCallback, unless UpdateAvailable is already set, in which case it runs the
 * callback at once.
 */
using CefSharp;
using CefSharp.WinForms;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AlveVik
{
  public class FeaturesJSBridgeManager
  {
    public event EventHandler OpenFeedbackBoxRequested;
    public event EventHandler<StringEventArgs> TierChanged;
    public event EventHandler<StringEventArgs> SwitchedToSandbox;
    public event EventHandler AppUpdateForced;
    public event EventHandler<FeaturePanelEventArgs> FeaturePanelsToggled;
    public event EventHandler<StringEventArgs> FeaturePanelRefreshed;

    public bool UpdateAvailable { get; set; }

    private IJavascriptCallback updatePanelCallback;
    private IJavascriptCallback openNotifTrayCallback;

    public void openFeedbackDialog()
    {
      OpenFeedbackBoxRequested?.Invoke(this, EventArgs.Empty);
    }

    public void submitFeedback(IDictionary<string, object> data = null)
    {
      // Both keys must be present; a null map or a missing key silently drops the feedback.
      if (data == null || !data.TryGetValue("feedbackType", out object rawType) || !data.TryGetValue("feedback", out object rawFeedback))
      {
        return;
      }

      string type = rawType as string;
      string feedback = rawFeedback as string;
      // Non-string values become null through the as casts, so wrong types and whitespace-only
      // text are rejected alike; the logged values are trimmed.
      if (type == null || type.Trim().Length == 0 || feedback == null || feedback.Trim().Length == 0)
      {
        return;
      }

      SingletonBase<LoggingManager>.Instance.LogFeedback(type.Trim(), feedback.Trim());
    }

    public void getAboutDialogInfo(object callback)
    {
      if (callback is IJavascriptCallback jsCallback)
      {
        var response = new Dictionary<string, object>
        {
          { "arcadeVersion", EnvironmentHelper.AppVersion.ToString() }
        };

        // The answer is a JSON object with a single arcadeVersion string.
        JSBridgeManager.ExecuteCallbackIfValid(jsCallback, JsonConvert.SerializeObject(response));
      }
    }

    public void fetchSystemNotification(IDictionary<string, object> data = null)
    {
      SingletonBase<NotificationManager>.Instance.FetchNotification();
    }

    public void CallUpdatePanelCallback()
    {
      JSBridgeManager.ExecuteCallbackIfValid(updatePanelCallback);
    }

    public void CallOpenNotifTrayCallback()
    {
      JSBridgeManager.ExecuteCallbackIfValid(openNotifTrayCallback);
    }

    public void switchTier(string tier)
    {
      TierChanged?.Invoke(this, new StringEventArgs(tier));
    }

    public void switchToSandbox(string unixName)
    {
      SwitchedToSandbox?.Invoke(this, new StringEventArgs(unixName));
    }

    public void openGamerChat(IDictionary<string, object> data = null)
    {
      FeaturePanelsToggled?.Invoke(this, new FeaturePanelEventArgs(FeaturePanels.Chat));
    }

    public void forceUpdate()
    {
      AppUpdateForced?.Invoke(this, EventArgs.Empty);
    }

    public void initializeFeaturePanel(IDictionary<string, object> data = null)
    {
      if (data != null)
      {
        var url = data["url"].ToString();

        FeaturePanelRefreshed?.Invoke(this, new StringEventArgs(url));
      }
    }

    public void openRecommendations(IDictionary<string, object> data = null)
    {
      FeaturePanelsToggled?.Invoke(this, new FeaturePanelEventArgs(FeaturePanels.Recommendations));
    }

    public void openGoLivePanel(IDictionary<string, object> data = null)
    {
      FeaturePanelsToggled?.Invoke(this, new FeaturePanelEventArgs(FeaturePanels.GoLive));
    }

    public void provideOpenNotifTrayCallback(object callback)
    {
      // Any object that is not a callback stores null, clearing the callback kept before.
      var jsCallback = callback as IJavascriptCallback;
      openNotifTrayCallback = jsCallback;
    }

    public void provideUpdatePanelCallback(object callback)
    {
      var jsCallback = callback as IJavascriptCallback;
      // With an update already known, the callback runs immediately and is not stored, so a later
      // CallUpdatePanelCallback uses whatever was kept before.
      if (jsCallback != null && jsCallback.CanExecute && UpdateAvailable)
      {
        jsCallback.ExecuteAsync();
      }
      else
      {
        // Kept, even as null, for a later CallUpdatePanelCallback.
        updatePanelCallback = jsCallback;
      }
    }

    public void provideSocialPluginDialogInformation(IDictionary<string, object> data = null)
    {
      if(data != null)
      {
        foreach(KeyValuePair<string, object> entry in data)
        {
          // Only entries whose value is itself a string-keyed map are forwarded, each under the
          // entry's key; other entries are skipped.
          if (entry.Value is IDictionary<string, object> tabData)
          {
            SocialPluginBrowserDialog.SetDialogInfo(entry.Key, tabData);
          }
        }
      }
    }
  }
}
