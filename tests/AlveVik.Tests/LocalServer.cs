using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace AlveVik.Tests
{
    // The server stand-in (stubs/server) on a free port, with its own request log; the tests that
    // start it point the program at it through ALVEVIK_SERVER_URL.
    public sealed class LocalServer : IDisposable
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        readonly Process process;
        readonly string log = Path.Combine(Path.GetTempPath(), "alvevik-requests-" + Guid.NewGuid().ToString("N") + ".log");

        public string Url { get; }

        public LocalServer(params string[] arguments)
        {
            string args = string.Join(" ", new[] { Path.Combine(Output, "server", "AlveVikServer.exe"), "0", "--stdin", "--log", log }
                .Concat(arguments).Select(a => "\"" + a + "\""));
            process = Process.Start(new ProcessStartInfo("mono", args)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            });
            Url = process.StandardOutput.ReadLine().Split('=')[1];
        }

        // The requests received so far, one object each (method, url, status, cookie, body, parts).
        public List<JObject> Requests()
        {
            lock (this)
            {
                using (var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return reader.ReadToEnd().Split('\n').Where(l => l.Length > 0).Select(JObject.Parse).ToList();
            }
        }

        // Waits up to ten seconds for a request whose URL contains the text.
        public JObject WaitFor(string urlPart, Func<JObject, bool> where = null)
        {
            for (int i = 0; i < 100; i++)
            {
                var found = Requests().FirstOrDefault(r => ((string)r["url"]).Contains(urlPart) && (where == null || where(r)));
                if (found != null) return found;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no request to " + urlPart + " in " + string.Join(", ", Requests().Select(r => r["url"])));
        }

        public void Dispose()
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.Dispose();
            File.Delete(log);
        }
    }
}
