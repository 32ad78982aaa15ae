/*
 * Object that the feature panel's page script calls into; its public methods are what that script
 * can invoke. It keeps at most one page-supplied callback, which receives JSON naming the current
 * panel whenever a panel toggles or a callback is first supplied. It forwards go-live, stop and
 * close requests to FeaturePanel.
 */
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

        /// <summary>
        /// An argument that is not a callback is stored as null. The previous callback is disposed
        /// either way, and the current panel is sent right away so the page learns the existing
        /// state.
        /// </summary>
        public void provideFeaturePanelCallback(object callback)
        {
            var casted_callback = callback as IJavascriptCallback;
            this.FeaturePanelCallback?.Dispose();
            this.FeaturePanelCallback = casted_callback;

            callFeaturePanelCallback(featurePanel.CurrentOpenPanel.ToString());
        }

        /// <summary>
        /// For Chat the payload is {"feature":"Chat"}; without a valid callback it is silently
        /// dropped.
        /// </summary>
        public void callFeaturePanelCallback(string panel)
        {
            Dictionary<string, object> payload = new Dictionary<string, object>();

            payload["feature"] = panel;
            ExecuteCallbackIfValid(FeaturePanelCallback, JsonConvert.SerializeObject(payload));
        }

        public void removeFeaturePanelCallback()
        {
            this.FeaturePanelCallback?.Dispose();
            this.FeaturePanelCallback = null;
        }

        /// <summary>
        /// Returns false when nothing ran; ExecuteAsync is not awaited, so the page's result is
        /// never observed here.
        /// </summary>
        private static bool ExecuteCallbackIfValid(IJavascriptCallback callback, params object[] parms)
        {
            if (callback == null || !callback.CanExecute || callback.IsDisposed)
                return false;

            callback.ExecuteAsync(parms);
            return true;
        }

        public void goLive(string rtmpUrl)
        {
            int rtmpIndex = rtmpUrl.IndexOf("/rtmp/", StringComparison.Ordinal); //get the first index of '/rtmp/' substring

            if (rtmpIndex == -1)
            {
                LoggingManager.Instance.LogException(new IndexOutOfRangeException("Index for URL separator not found. Invalid URL."), true, false);
                return;
            }

            int streamKeyIndex = rtmpIndex + ("/rtmp/".Length);
            var url = rtmpUrl.Substring(0, streamKeyIndex);
            var streamKey = rtmpUrl.Substring(streamKeyIndex);

            featurePanel.SafeBeginInvoke(() => { featurePanel.GoLive(url, streamKey); });
        }

        /// <summary>
        /// Runs on the calling thread, including the stop wait inside CloseLGSProc, rather than
        /// going through SafeBeginInvoke.
        /// </summary>
        public void stopGoLive()
        {
            featurePanel.StopGoLive();
        }

        /// <summary>
        /// Answers through the supplied callback instead of a return value; a non-callback argument
        /// means nothing is sent.
        /// </summary>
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
