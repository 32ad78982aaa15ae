// Stand-in for the CefSharp browser library (embedded Chromium): settings and binding options.
// They only hold what the program sets; no Chromium is started to read them (Cef.InitializedSettings
// keeps the ones given to Cef.Initialize).
using System.Collections.Generic;

namespace CefSharp
{
    public class CefSettings
    {
        public string CachePath { get; set; }
        public string UserAgent { get; set; }
        public bool CommandLineArgsDisabled { get; set; }
        public LogSeverity LogSeverity { get; set; }
        public string LogFile { get; set; }
        public string BrowserSubprocessPath { get; set; }
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public class BrowserSettings : IBrowserSettings
    {
        public uint BackgroundColor { get; set; }
    }

    public static class CefSharpSettings
    {
        public static bool WcfEnabled { get; set; }
    }

    public class BindingOptions
    {
        public static BindingOptions DefaultBinder => new BindingOptions();
    }

    public class JavascriptResponse
    {
        public bool Success { get; set; }
        public object Result { get; set; }
    }
}
