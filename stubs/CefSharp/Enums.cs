// Stand-in for the CefSharp browser library (embedded Chromium): the enums the program names.
namespace CefSharp
{
    public enum CefErrorCode
    {
        None = 0,
        Failed = -2,
        Aborted = -3,
    }

    public enum CefReturnValue
    {
        Cancel = 0,
        Continue = 1,
        ContinueAsync = 2,
    }

    public enum WindowOpenDisposition
    {
        Unknown,
        CurrentTab,
        SingletonTab,
        NewForegroundTab,
        NewBackgroundTab,
        NewPopup,
        NewWindow,
        SaveToDisk,
        OffTheRecord,
        IgnoreAction,
    }

    public enum CefTerminationStatus
    {
        AbnormalTermination,
        ProcessWasKilled,
        ProcessCrashed,
    }

    public enum UrlRequestStatus
    {
        Unknown,
        Success,
        IoPending,
        Canceled,
        Failed,
    }

    public enum CefJsDialogType
    {
        Alert,
        Confirm,
        Prompt,
    }

    public enum CefMenuCommand
    {
        NotFound = -1,
    }

    [System.Flags]
    public enum CefEventFlags
    {
        None = 0,
    }

    public enum CefFocusSource
    {
        FocusSourceNavigation,
        FocusSourceSystem,
    }

    public enum KeyType
    {
        RawKeyDown,
        KeyDown,
        KeyUp,
        Char,
    }

    public enum LogSeverity
    {
        Default,
        Verbose,
        Info,
        Warning,
        Error,
        Disable = 99,
    }
}
