// Stand-in for the client's installer package, which the update check offers and UpdateManager
// downloads and starts as "<package> /silent /relaunch <AlveVik.exe>". No newer build of the program
// can be had here, so nothing is replaced: it waits for the program that started it to exit, writes
// what it was asked to do to install.log beside that program, removes itself (the downloaded package
// is used up, so the next start does not install it again) and starts the program again.

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;

namespace AlveVikSetup
{
    internal static class Setup
    {
        public static int Main(string[] args)
        {
            var at = Array.IndexOf(args, "/relaunch");
            var relaunch = at >= 0 && at + 1 < args.Length ? args[at + 1] : null;

            WaitForParentExit(TimeSpan.FromSeconds(60));

            var self = Assembly.GetEntryAssembly().Location;
            if (relaunch != null)
            {
                File.AppendAllText(Path.Combine(Path.GetDirectoryName(relaunch), "install.log"),
                    string.Format("{0:o} {1} {2}\n", DateTime.UtcNow, self, string.Join(" ", args)));
            }

            File.Delete(self);

            if (relaunch != null)
            {
                Process.Start(relaunch);
            }
            return 0;
        }

        // The parent's id is the fourth field of /proc/self/stat (after the name in parentheses).
        private static void WaitForParentExit(TimeSpan timeout)
        {
            var stat = File.ReadAllText("/proc/self/stat");
            var fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
            var parent = int.Parse(fields[1]);

            var deadline = DateTime.UtcNow + timeout;
            while (Directory.Exists("/proc/" + parent) && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
            }
        }
    }
}
