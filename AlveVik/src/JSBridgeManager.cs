using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Permissions;
using System.Windows.Forms;
using CefSharp;
using Newtonsoft.Json;
using AlveVik;
using System.IO;

using Microsoft.Win32;


namespace AlveVik
{
    public class JSBridgeManager
    {
        public NavigationJSBridgeManager NavigationJSBridgeManager;
        public GameManagementJSBridgeManager GameManagementJSBridgeManager;
        public FeaturesJSBridgeManager FeatureJSBridgeManager;
        public SystemJSBridgeManager SystemJSBridgeManager;

        public JSBridgeManager(NavigationJSBridgeManager NavigationJSBridgeManager,
                GameManagementJSBridgeManager GameManagementJSBridgeManager, FeaturesJSBridgeManager FeatureJSBridgeManager, SystemJSBridgeManager SystemJSBridgeManager)
        {
            this.NavigationJSBridgeManager = NavigationJSBridgeManager;
            this.GameManagementJSBridgeManager = GameManagementJSBridgeManager;
            this.FeatureJSBridgeManager = FeatureJSBridgeManager;
            this.SystemJSBridgeManager = SystemJSBridgeManager;
        }

        public static bool ExecuteCallbackIfValid(IJavascriptCallback callback, params object[] parms)
        {
            if (callback == null || !callback.CanExecute || callback.IsDisposed)
            {
                return false;
            }
            callback.ExecuteAsync(parms);
            return true;
        }

        public bool CallLocalLibraryChangeCallback()
        {
            return this.GameManagementJSBridgeManager.CallLocalLibraryChangeCallback();
        }

        public void CallLocalLibraryChangeCallback(FileSystemWatcher watcher)
        {
            this.GameManagementJSBridgeManager.CallLocalLibraryChangeCallback(watcher);
        }

        /// <summary>
        /// Calls the callback provided by HTML, indicating that some connection problem has occured
        /// </summary>
        public bool CallConnectionErrorCallback(bool networkNotAvailable)
        {
            return this.NavigationJSBridgeManager.CallConnectionErrorCallback(networkNotAvailable);
        }

        /// <summary>
        /// Calls the update panel callback to force the web app to update its current data
        /// </summary>
        public void CallUpdatePanelCallback()
        {
            FeatureJSBridgeManager.CallUpdatePanelCallback();
        }

        /// <summary>
        /// Calls the window notification page callback to check for new notifcations
        /// </summary>
        public void CallOpenNotifTrayCallback()
        {
            FeatureJSBridgeManager.CallOpenNotifTrayCallback();
        }

        /// <summary>
        /// Calls the callback provided by HTML, indicating that a game has been downloaded.
        /// </summary>
        /// <param name="gameId">GameID of the download-completed game</param>
        public void CallGameDownloadFinishedCallback(string gameId)
        {
            this.GameManagementJSBridgeManager.CallGameDownloadFinishedCallback(gameId);
        }

        /// <summary>
        /// Calls the callback provided by HTML, indicating game download progress.
        /// </summary>
        /// <param name="gameId">GameID of the download-completed game</param>
        /// <param name="mbDownloaded">Megabytes downloaded</param>
        /// <param name="totalMBToDownload">Total megabytes to download for the given game</param>
        public void CallGameDownloadProgressCallback(string gameId, long mbDownloaded, long totalMBToDownload)
        {
            this.GameManagementJSBridgeManager.CallGameDownloadProgressCallback(gameId, mbDownloaded, totalMBToDownload, null);
        }

        /**
         * This bit creates the interfaces that we expose for the JavaScript to hook into. These calls are used in \static\js\jsbridge.js.
         */

        /// <summary>
        /// JS sends up user's name, id, and local setting of whether they've agreed to safety terms. This is cached for future use,
        /// and we pass the agreed-to-terms bit up to client source (MainForm.cs)
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "int user_id" - user Id, as a string (why a string, who knows?)
        /// "string user_name" - user name(unknown if this is Facebook name, or if it matters)
        /// "bool safety_terms_agreed" - new bool that indicates whether the user has previously agreed-to the “Gaming Safety Terms”, stored locally on this machine
        /// </param>
        public void provideProfileInformation(IDictionary<string, object> data = null)
        {
            SystemJSBridgeManager.provideProfileInformation(data);
        }

        public void setCurrentGameID(IDictionary<string, object> data = null)
        {
            NavigationJSBridgeManager.setCurrentGameID(data);
        }

        /// <summary>
        /// Provides the JS a FBT to be able to make api calls.
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "string fbt" - Facebook token, used as a parameter for api calls</param>
        public void provideFBT(IDictionary<string, object> data = null)
        {
            SystemJSBridgeManager.provideFBT(data);
        }

        /// <summary>
        /// Provides the JS a Local FBT to be able to make api calls to the local gameroom service.
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "string fbt" - Local Facebook token, used as a parameter for local api calls</param>
        public void provideLocalFBT(IDictionary<string, object> data = null)
        {
            SystemJSBridgeManager.provideLocalFBT(data);
        }

        /// <summary>
        /// Sets the JS entry pointURL.
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "string entryPointURL" - url for where the js app should load</param>
        public void whitelistOrBlacklistURLs(IDictionary<string, object> data = null)
        {
            NavigationJSBridgeManager.whitelistOrBlacklistURLs(data);
        }

        /// <summary>
        /// Whitelists a temporary popup url.
        /// </summary>
        public void whitelistPopup()
        {
            NavigationJSBridgeManager.whitelistPopup();
        }

        public void unWhitelistPopup()
        {
            NavigationJSBridgeManager.unWhitelistPopup();
        }

        /// <summary>
        /// Creates a shortcut link with the provided data.
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "string description" - Description of the url to be linked to
        /// "string destination" - Destination URL to be linked
        /// "string name" - Name for the shortcut link
        /// "string iconURL" - String representing the icon's URL</param>
        public void createShortcutWithData(IDictionary<string, object> data = null)
        {
            NavigationJSBridgeManager.createShortcutWithData(data);
        }

        /// <summary>
        /// Calls for an update to see if the version is mismatched
        /// </summary>
        public void forceUpdate()
        {
            FeatureJSBridgeManager.forceUpdate();
        }

        /// <summary>
        /// Called when gameroom visits the login page. This is used to track what part of login that we have entered, so that we know
        /// where to return to if the window is shown.
        /// </summary>
        public void visitedLoginPage()
        {
            NavigationJSBridgeManager.visitedLoginPage();
        }

        /// <summary>
        /// Used to determine whether the version of Flash used is out of date and needs to be updated
        /// </summary>
        public void flashNotInstalled()
        {
            SystemJSBridgeManager.flashNotInstalled();
        }

        /// <summary>
        /// Used after JS confirms the client is online, this method squirrels away the local copies of the various "gatekeepers"
        /// to determine whether or not to display various features (such as Archery)
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "string gk" - GatekeeperName
        /// "bool value" - State of Gatekeeper</param>
        public void setGK(IDictionary<string, object> data = null)
        {
            SystemJSBridgeManager.setGK(data);
        }

        /// <summary>
        /// Similar to setGK, this call is used for Gatekeepers that are treated as client-side only. It performs the same
        /// function, except that the gatekeepers it sets may not actually exist on the JS-side.
        /// </summary>
        /// <param name="data">JS provides a data dictionary with parameters:
        /// "string gk" - GatekeeperName
        /// "bool value" - State of Gatekeeper</param>
        public void setLocalGK(IDictionary<string, object> data = null)
        {
            SystemJSBridgeManager.setLocalGK(data);
        }

        /// <summary>
        /// Sets the access token to be passed to CEF.  It does this by passing it to the interceptor, which will attempt to
        /// determine the correct outcome.
        /// </summary>
        /// <param name="accessToken">string representing the access token</param>
        public void setAccessToken(string accessToken)
        {
            SystemJSBridgeManager.setAccessToken(accessToken);
        }

        /// <summary>
        /// Sets the security Data for iframe games. Initialized in prelaunch after we fecth the data from messageHandle.js
        /// </summary>
        /// <param name="data">dictionary holding the fetched data</param>
        public void setSecurityData(IDictionary<string, object> data = null)
        {
            SystemJSBridgeManager.setSecurityData(data);
        }

        /// <summary>
        /// Signal to the gameroom that the user is playing a campfire standalone game. Expects
        /// - string campfireStandaloneGameEvent: serialized JSON of the game event; expected field "capability_attributes"
        /// </summary>
        /// <param name="data"></param>
        public void playCampfireStandaloneGame(IDictionary<string, object> data = null)
        {
            NavigationJSBridgeManager.playCampfireStandaloneGame(data);
        }

        /// <summary>
        /// Causes the next navigation to ignore any whitelisting
        /// </summary>
        public void activateIgnoreWhitelist()
        {
            NavigationJSBridgeManager.activateIgnoreWhitelist();
        }

        /// <summary>
        /// Resets the FBT and other user/game info, and sets the gameId back to its default.
        /// </summary>
        public void logout()
        {
            NavigationJSBridgeManager.logout();
        }

        /// <summary>
        /// Opens the bug report dialog.
        /// </summary>
        public void openFeedbackDialog()
        {
            FeatureJSBridgeManager.openFeedbackDialog();
        }

        public void submitFeedback(IDictionary<string, object> data = null)
        {
            FeatureJSBridgeManager.submitFeedback(data);
        }

        public void debugCampfire()
        {
            NavigationJSBridgeManager.debugCampfire();
        }

        public void debugGenericGame()
        {
            NavigationJSBridgeManager.debugGenericGame();
        }

        public void debugGenericGameWithAppRequestIDs(IDictionary<string, object> data = null)
        {
            object appRequestIDs = null;
            if (data != null)
            {
                data.TryGetValue("appRequestIDs", out appRequestIDs);
            }

            if (appRequestIDs != null)
            {
                GameEnvironment.AppRequestIds = ((string)appRequestIDs).Split(',').ToList();
            }

            NavigationJSBridgeManager.debugGenericGame();
        }

        /// <summary>
        /// Hides the splash screen to reveal CEF.
        /// </summary>
        public void hideSplashScreen()
        {
            NavigationJSBridgeManager.hideSplashScreen();
        }

        /// <summary>
        /// Provides a callback for the notification tray to be opened. Use with CallOpenNotifTrayCallback().
        /// </summary>
        /// <param name="callback">Window's setOpenNotifTrayCallback() function.</param>
        public void provideOpenNotifTrayCallback(object callback)
        {
            FeatureJSBridgeManager.provideOpenNotifTrayCallback(callback);
        }

        /// <summary>
        /// Provides a callback for webpage to use in the event of a connection error
        /// </summary>
        /// <param name="callback">JavascriptCallback provided by webpage</param>
        public void provideConnectionErrorCallback(object callback)
        {
            NavigationJSBridgeManager.provideConnectionErrorCallback(callback);
        }

        /// <summary>
        /// Provides a callback to be called when new data is downloaded and the local game library
        /// should be refreshed.
        /// </summary>
        ///<param name="callback">JS provides a callback to execute when data is ready to be updated</param>
        public void provideUpdatePanelCallback(object callback)
        {
            FeatureJSBridgeManager.provideUpdatePanelCallback(callback);
        }

        /// <summary>
        /// Provides a callback to be called when a game is downloaded.
        /// </summary>
        /// <param name="callback">JS provides a callback to execute when a game has been downloaded.</param>
        public void provideGameDownloadProgressCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideGameDownloadProgressCallback(callback);
        }

        /// <summary>
        /// Provides a callback to be called when a game's download is complete
        /// </summary>
        /// <param name="callback">JS provides a callback to execute when a game's download has completed</param>
        public void provideGameDownloadFinishedCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideGameDownloadFinishedCallback(callback);
        }

        /// <summary>
        /// Provides a callback to be called when a game starts processing a new preload GED.
        /// </summary>
        /// <param name="callback">JS provides a callback to execute when a new preload is received</param>
        public void provideGameIsRunningCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideGameIsRunningCallback(callback);
        }

        public void provideSocialPluginDialogInformation(IDictionary<string, object> data = null)
        {
             FeatureJSBridgeManager.provideSocialPluginDialogInformation(data);
        }

        public void setCampfireStandaloneSecurityModel(string data)
        {
            NavigationJSBridgeManager.setCampfireStandaloneSecurityModel(data);
        }

        public void switchTier(string tier)
        {
            FeatureJSBridgeManager.switchTier(tier);
        }

        public void switchToSandbox(string unixName)
        {
            FeatureJSBridgeManager.switchToSandbox(unixName);
        }

        /// <summary>
        /// Slide in from the right, the team chat UI
        /// </summary>
        /// <param name="data">Dict of parameters we need to implement team chat</param>
        public void openGamerChat(IDictionary<string, object> data = null)
        {
            FeatureJSBridgeManager.openGamerChat(data);
        }

        public void initializeFeaturePanel(IDictionary<string, object> data = null)
        {
            FeatureJSBridgeManager.initializeFeaturePanel(data);
        }

        /// <summary>
        /// Navigates the ribbon to game recommendations.
        /// </summary>
        /// <param name="data">data: Dictionary that contains the following elements:
        /// "show_recommendation_menu" - True to show recommendation menu, false otherwise.
        /// </param>
        public void openRecommendations(IDictionary<string, object> data = null)
        {
            FeatureJSBridgeManager.openRecommendations(data);
        }

        /// <summary>
        /// This opens a new website in a browser with pre-populated tags and a title to facilitate
        /// visibility in the live level.
        /// </summary>
        /// <param name="data">data: Dictionary that contains the following elements:
        /// string gameId - ID of the game that is being played
        /// string gameName - Name of the game that is being played</param>
        public void openGoLivePanel(IDictionary<string, object> data = null)
        {
            FeatureJSBridgeManager.openGoLivePanel(data);
        }

        public void refreshGame(IDictionary<string, object> data = null)
        {
            NavigationJSBridgeManager.refreshGame(data);
        }

        public void zoom(IDictionary<string, object> data = null)
        {
            NavigationJSBridgeManager.zoom(data);
        }

        public void getAboutDialogInfo(object callback)
        {
            FeatureJSBridgeManager.getAboutDialogInfo(callback);
        }

        public void fetchSystemNotification(IDictionary<string, object> data = null)
        {
            FeatureJSBridgeManager.fetchSystemNotification(data);
        }

        /// <summary>
        /// provides the callback to be called when game library changes
        /// </summary>
        /// <param name="callback">callback to be subscribe to changes</param>
        public void callbackOnLibraryChange(object callback, IDictionary<string, object> arguments = null)
        {
            GameManagementJSBridgeManager.callbackOnLibraryChange(callback, arguments);
        }

        /// <summary>
        /// Gets the list of all games downloading/queued.
        /// </summary>
        /// <param name="callback">JS callback to execute with list of downloading games</param>
        public void getDownloadingItems(object callback, IDictionary<string, object> arguments = null)
        {
            GameManagementJSBridgeManager.getDownloadingItems(callback, arguments);
        }

        /// <summary>
        /// Gets the list of completed downloads
        /// </summary>
        /// <param name="callback">JS callback to execute with list of downloaded games</param>
        public void getDownloadedItems(object callback, IDictionary<string, object> arguments = null)
        {
            GameManagementJSBridgeManager.getDownloadedItems(callback, arguments);
        }

        /// <summary>
        /// Gets the download progress of the specified game
        /// </summary>
        /// <param name="callback">JS callback to execute with download progress and game ID</param>
        /// <param name="arguments">Should contain string "gameId" and and string "platform" identifying
        /// the platform that the preload.data belongs to</param>
        public void getDownloadProgress(object callback, IDictionary<string, object> arguments)
        {
            GameManagementJSBridgeManager.getDownloadProgress(callback, arguments);
        }

        /// <summary>
        /// Gets the amount of MB that a given game is using
        /// </summary>
        /// <param name="callback">JS callback to execute with MB space the given game is using</param>
        /// <param name="arguments">Should contain string "gameId"</param>
        public void getDiskUsage(object callback, IDictionary<string, object> arguments)
        {
            GameManagementJSBridgeManager.getDiskUsage(callback, arguments);
        }

        /// <summary>
        /// Cancels a game's download
        /// </summary>
        /// <param name="data">JS should provide a data dictionary with parameters:
        /// "string gameId" - game ID of the game to cancel</param>
        public void cancelGameDownload(IDictionary<string, object> data)
        {
            GameManagementJSBridgeManager.cancelGameDownload(data);
        }

        /// <summary>
        /// Deletes a game's data
        /// </summary>
        /// <param name="data">JS should provide a data dictionary with parameters:
        /// "string gameId" - game ID of the game to cancel</param>
        public void deleteGameData(IDictionary<string, object> data)
        {
            GameManagementJSBridgeManager.deleteGameData(data);
        }

        /// <summary>
        /// Requests fullscreen of the game being played.
        /// </summary>
        public void gameEnterFullscreen(IDictionary<string, object> data = null)
        {
            GameManagementJSBridgeManager.gameEnterFullscreen(data);
        }

        /// <summary>
        /// Requests a screenshot from the game being played.
        /// </summary>
        /// <param name="data">JS should provide a data dictionary with parameters:
        /// "bool isWebGame" - Whether the game being played is a web game
        /// "object screenshotWidth" - Optional width of the screenshot, 600 by default</param>
        public void gameTakeScreenshot(IDictionary<string, object> data = null)
        {
            if (data == null)
            {
                return;
            }

            object isWebGame;
            data.TryGetValue("isWebGame", out isWebGame);
            object screenshotWidthValue;
            data.TryGetValue("screenshotWidth", out screenshotWidthValue);

            if (isWebGame == null)
            {
                return;
            }

            int screenshotWidth = 600;
            if (screenshotWidthValue != null && Int32.TryParse(screenshotWidthValue.ToString(), out int parsedWidth))
            {
                screenshotWidth = parsedWidth;
            }

            GameManagementJSBridgeManager.gameTakeScreenshot((bool)isWebGame, screenshotWidth);
        }


        /// <summary>
        /// Provides a callback to be called after a successful purchase at a menu purchase screen.
        /// </summary>
        /// <param name="callback">JS provides a callback to execute after a successful purchase.</param>
        public void provideGamePurchaseSuccessCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideGamePurchaseSuccessCallback(callback);
        }

        /// <summary>
        /// Launches the payment page to show the gold purchase dialog
        /// </summary>
        /// <param name="data">Dict of data which contains the slidertray menu url and game information</param>
        public void showPaymentDialog(IDictionary<string, object> data)
        {
            this.GameManagementJSBridgeManager.showPaymentDialog(data);
        }

        /// <summary>
        /// Provides a callback to be sent to the game. This callback returns whether or not we've detected hardware that supports livestreaming.
        /// </summary>
        /// <param name="callback">JS provides a callback to execute.</param>
        public void provideSupportsLivestreamingCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideSupportsLivestreamingCallback(callback);
        }

        /// <summary>
        /// Opens the "Go Live" dialog
        /// </summary>
        public void showGoLiveDialog(IDictionary<string, object> data = null)
        {
            this.GameManagementJSBridgeManager.showGoLiveDialog();
        }

        /// <summary>
        /// Provides the game with a callback to be executed when the server tells the gameroom to open the "Go Live" dialog.
        /// </summary>
        public void provideWentLiveCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideWentLiveCallback(callback);
        }

        public void provideCancelledLiveDialogCallback(object callback)
        {
            this.GameManagementJSBridgeManager.provideCancelledLiveDialogCallback(callback);
        }

        public void stopLivestream(IDictionary<string, object> data = null)
        {
            this.GameManagementJSBridgeManager.stopLivestream(data);
        }
    }
}
