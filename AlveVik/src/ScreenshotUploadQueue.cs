/*
 * Holds one screenshot until a game session is known, then starts a ScreenShotUploadController for
 * it; once a session is set, screenshots upload immediately instead. The pending shot, its width
 * and the session are all guarded by one lock. Calling SetGameSession with a non-null session
 * releases any held shot, and each upload's completion handler unsubscribes itself and drops the
 * pending shot.
 */
namespace AlveVik
{
    /// <summary>
    /// This ensures that only 1 screenshot is uploading at a time, otherwise it will upload the image and also
    /// pop up a direct share window multiple times.
    /// </summary>
    public class ScreenshotUploadQueue
    {
        #region Fields

        /// <summary>
        /// Holds only the latest waiting screenshot; a later QueueOrUploadScreenshot call without a
        /// session overwrites it rather than adding to it.
        /// </summary>
        private ScreenShot pendingScreenshot;
        private int pendingScreenshotWidth;
        private readonly MainForm mainForm;
        private readonly object pendingScreenshotLock = new object();
        private GameSession gameSession;

        #endregion

        #region Constructor

        public ScreenshotUploadQueue(MainForm mainForm)
        {
            this.mainForm = mainForm;
        }

        #endregion

        #region Public Functions

        public void Clear()
        {
            lock (pendingScreenshotLock)
            {
                pendingScreenshot = null;
            }
        }

        public void SetGameSession(GameSession gameSession)
        {
            lock (pendingScreenshotLock)
            {
                this.gameSession = gameSession;
                // Starting the upload here leaves pendingScreenshot set; it is cleared only when
                // OnUploadCompleted runs.
                if (pendingScreenshot != null && gameSession != null)
                {
                    var controller = new ScreenShotUploadController(mainForm, gameSession.SessionId,
                        pendingScreenshot, pendingScreenshotWidth);
                    controller.ScreenshotUploadCompleted += OnUploadCompleted;
                    controller.StartRequest();
                }
            }
        }

        public void QueueOrUploadScreenshot(ScreenShot shot, int width)
        {
            lock (pendingScreenshotLock)
            {
                if (gameSession != null)
                {
                    var controller = new ScreenShotUploadController(mainForm, gameSession.SessionId,
                        shot, width);
                    controller.ScreenshotUploadCompleted += OnUploadCompleted;
                    controller.StartRequest();
                }
                else
                {
                    // With no session yet, the shot and its width are kept for SetGameSession to
                    // upload.
                    pendingScreenshot = shot;
                    pendingScreenshotWidth = width;
                }
            }
        }

        #endregion

        #region Helper Functions

        private void OnUploadCompleted(object sender, System.EventArgs args)
        {
            lock (pendingScreenshotLock)
            {
                var controller = sender as ScreenShotUploadController;
                if (controller != null)
                {
                    // Detaching the handler means each controller triggers it at most once.
                    controller.ScreenshotUploadCompleted -= OnUploadCompleted;
                }
                // Clear takes the same lock again, which a C# lock allows on the thread already
                // holding it; the pending shot is dropped whichever path started this upload.
                Clear();
            }
        }

        #endregion
    }
}
