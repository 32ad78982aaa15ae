/*
 * Registers the program as the handler for the custom "melvalix" URI scheme under the current
 * user's classes key. The work runs on a thread-pool thread, so startup does not wait for it.
 * Links made by ShortcutManager use this scheme, and the command below passes the full URI to the
 * program as its first argument. Any failure is logged.
 */
namespace AlveVik
{
    using Microsoft.Win32;
    using System;
    using System.Reflection;
    using System.Threading;

    internal class StartupProcessor : SingletonBase<StartupProcessor>
    {
        public void PerformStartupChecks()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                RegisterUriHandler();
            });
        }

        private static void RegisterUriHandler()
        {
            try 
            { 
                var classes = Registry.CurrentUser.OpenSubKey(@"Software\Classes", true);
                // CreateSubKey opens the key when it already exists, so each run rewrites the same
                // values.
                var melvalixKey = classes.CreateSubKey(@"melvalix");

                melvalixKey.SetValue(null, "AlveVik");
                // An empty "URL Protocol" value is what marks the key as a URI scheme handler.
                melvalixKey.SetValue("URL Protocol", string.Empty);

                var melvalixShellKey = classes.CreateSubKey(@"melvalix\Shell");
                var melvalixShellOpenKey = classes.CreateSubKey(@"melvalix\Shell\open");
                var melvalixCommandKey = classes.CreateSubKey(@"melvalix\Shell\open\command");

                string executablePath = Assembly.GetEntryAssembly().Location;
                // The quotes keep a path with spaces as one argument, and %1 is replaced by the
                // launched URI.
                melvalixCommandKey.SetValue(null, "\"" + executablePath + "\" %1");

                melvalixCommandKey.Dispose();
                melvalixShellOpenKey.Dispose();
                melvalixShellKey.Dispose();
                melvalixKey.Dispose();
                classes.Dispose();
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.LogException(ex, true, false);
            }
        }
    }
}
