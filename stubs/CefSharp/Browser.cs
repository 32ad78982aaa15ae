// Stand-in for the CefSharp browser library (embedded Chromium): the browser, its main frame and a
// navigation request. Scripts are recorded on the owning ChromiumWebBrowser and not run.
using System.Threading.Tasks;
using CefSharp.WinForms;

namespace CefSharp
{
    internal class Browser : IBrowser
    {
        public Browser(ChromiumWebBrowser owner)
        {
            MainFrame = new Frame(owner);
        }

        public IFrame MainFrame { get; }

        public void StopLoad()
        {
            // Loads finish synchronously in Load; there is nothing to stop.
        }
    }

    internal class Frame : IFrame
    {
        private readonly ChromiumWebBrowser owner;

        public Frame(ChromiumWebBrowser owner)
        {
            this.owner = owner;
        }

        public bool IsMain => true;

        public void ExecuteJavaScriptAsync(string script)
        {
            lock (owner.ExecutedScripts)
            {
                owner.ExecutedScripts.Add(script);
            }
        }

        public Task<JavascriptResponse> EvaluateScriptAsync(string script)
        {
            ExecuteJavaScriptAsync(script);
            return Task.FromResult(new JavascriptResponse { Success = false });
        }
    }

    internal class Request : IRequest
    {
        public Request(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
