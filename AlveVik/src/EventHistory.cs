/*
 * EventHistory holds process-wide static state, the
 * opened-app log record and a browser-initialized flag, shared by any code that reads or sets
 * them, with no locking.
 */
namespace AlveVik
{
    /// <summary>
    /// Static fields start as null and false, so readers must allow for the log not having been set
    /// yet.
    /// </summary>
    internal static class EventHistory
    {
        /// <summary>
        /// Info to track in our opened_app logs
        /// </summary>
        public static LoggingManager.OpenedAppLog OpenedAppLog;

        /// <summary>
        /// is the browser initialized
        /// </summary>
        public static bool BrowserHasBeenInitialized;
    }
}
