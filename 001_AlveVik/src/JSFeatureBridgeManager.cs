using CefSharp;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace AlveVik
{
    class JSFeatureBridgeManager
    {
        public FeaturePanel featurePanel;

        private IJavascriptCallback FeaturePanelCallback;

        public JSFeatureBridgeManager(FeaturePanel featurePanel)
        {
            this.featurePanel = featurePanel;
        }

        public void provideFeaturePanelCallback(object callback)
        {
            var casted_callback = callback as IJavascriptCallback;
            this.FeaturePanelCallback?.Dispose();
            this.FeaturePanelCallback = casted_callback;

            callFeaturePanelCallback(featurePanel.CurrentOpenPanel.ToString());
        }

        public void callFeaturePanelCallback(string panel)
        {
            Dictionary<string, object> ptest = new Dictionary<string, object>();

            ptest["feature"] = panel;
            ExecuteCallbackIfValid(FeaturePanelCallback, JsonConvert.SerializeObject(ptest));
        }

        public void removeFeaturePanelCallback()
        {
            this.FeaturePanelCallback?.Dispose();
            this.FeaturePanelCallback = null;
        }

        private static bool ExecuteCallbackIfValid(IJavascriptCallback callback, params object[] parms)
        {
            if (callback == null || !callback.CanExecute || callback.IsDisposed)
                return false;

            callback.ExecuteAsync(parms);
            return true;
        }

        public void goLive(string rtmpUrl)
        {
            int laststr = rtmpUrl.IndexOf("/rtmp/", StringComparison.Ordinal); //get the first index of '/rtmp/' substring

            if (laststr == -1)
            {
                LoggingManager.Instance.LogException(new IndexOutOfRangeException("Index for URL separator not found. Invalid URL."), true, false);
                return;
            }

            int lastindex = laststr + ("/rtmp/".Length);
            var url = rtmpUrl.Substring(0, lastindex);
            var streamKey = rtmpUrl.Substring(lastindex);

            featurePanel.SafeBeginInvoke(() => { featurePanel.GoLive(url, streamKey); });
        }

        public void stopGoLive()
        {
            featurePanel.StopGoLive();
        }

        public void getIsBroadcastingLive(object callback)
        {
            ExecuteCallbackIfValid(callback as IJavascriptCallback, featurePanel.IsBroadcastingLive);
        }

        public void closeFeaturePanel()
        {
            featurePanel.SafeBeginInvoke(() => featurePanel.CloseFeaturePanel());
        }
    }
}
