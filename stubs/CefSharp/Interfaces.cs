// Stand-in for the CefSharp browser library (embedded Chromium): the interfaces the program
// implements (handlers) or calls (browser, frame, request, callbacks).
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace CefSharp
{
    public interface IWebBrowser : IDisposable
    {
        string Address { get; }
        bool IsLoading { get; }
        bool IsBrowserInitialized { get; }
        IJavascriptObjectRepository JavascriptObjectRepository { get; }
        IRequestHandler RequestHandler { get; set; }
        ILifeSpanHandler LifeSpanHandler { get; set; }
        IContextMenuHandler MenuHandler { get; set; }
        IDisplayHandler DisplayHandler { get; set; }
        IFocusHandler FocusHandler { get; set; }
        IKeyboardHandler KeyboardHandler { get; set; }
        IJsDialogHandler JsDialogHandler { get; set; }
        void Load(string url);
        IBrowser GetBrowser();
    }

    public interface IBrowser
    {
        IFrame MainFrame { get; }
        void StopLoad();
    }

    public interface IFrame
    {
        bool IsMain { get; }
        Task<JavascriptResponse> EvaluateScriptAsync(string script);
    }

    public interface IRequest
    {
        string Url { get; }
    }

    public interface IResponse { }
    public interface IResponseFilter { }
    public interface ISslInfo { }
    public interface IPopupFeatures { }
    public interface IBrowserSettings { }
    public interface IContextMenuParams { }
    public interface IRunContextMenuCallback { }
    public interface ISelectClientCertificateCallback { }
    public interface ICompletionCallback { }

    public interface IWindowInfo
    {
        int Height { get; set; }
    }

    public interface IMenuModel
    {
        bool Clear();
    }

    public interface IRequestCallback : IDisposable { }
    public interface IAuthCallback : IDisposable { }

    public interface IJsDialogCallback
    {
        void Continue(bool success);
    }

    public interface IJavascriptCallback : IDisposable
    {
        bool CanExecute { get; }
        bool IsDisposed { get; }
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }

    public interface IJavascriptObjectRepository
    {
        void Register(string name, object objectToBind, bool isAsync, BindingOptions options = null);
        event EventHandler<JavascriptBindingEventArgs> ResolveObject;
    }

    public interface ICookieVisitor : IDisposable
    {
        bool Visit(Cookie cookie, int count, int total, ref bool deleteCookie);
    }

    public interface ICookieManager
    {
        bool SetStoragePath(string path, bool persistSessionCookies, ICompletionCallback callback = null);
        bool VisitUrlCookies(string url, bool includeHttpOnly, ICookieVisitor visitor);
        Task<bool> FlushStoreAsync();
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, bool isRedirect);
        bool OnOpenUrlFromTab(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, WindowOpenDisposition targetDisposition, bool userGesture);
        bool OnCertificateError(IWebBrowser browserControl, IBrowser browser, CefErrorCode errorCode, string requestUrl, ISslInfo sslInfo, IRequestCallback callback);
        bool OnSelectClientCertificate(IWebBrowser browserControl, IBrowser browser, bool isProxy, string host, int port, X509Certificate2Collection certificates, ISelectClientCertificateCallback callback);
        void OnPluginCrashed(IWebBrowser browserControl, IBrowser browser, string pluginPath);
        CefReturnValue OnBeforeResourceLoad(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IRequestCallback callback);
        bool GetAuthCredentials(IWebBrowser browserControl, IBrowser browser, IFrame frame, bool isProxy, string host, int port, string realm, string scheme, IAuthCallback callback);
        void OnRenderProcessTerminated(IWebBrowser browserControl, IBrowser browser, CefTerminationStatus status);
        bool OnQuotaRequest(IWebBrowser browserControl, IBrowser browser, string originUrl, long newSize, IRequestCallback callback);
        void OnResourceRedirect(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, ref string newUrl);
        bool OnProtocolExecution(IWebBrowser browserControl, IBrowser browser, string url);
        void OnRenderViewReady(IWebBrowser browserControl, IBrowser browser);
        bool OnResourceResponse(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        IResponseFilter GetResourceResponseFilter(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response);
        void OnResourceLoadComplete(IWebBrowser browserControl, IBrowser browser, IFrame frame, IRequest request, IResponse response, UrlRequestStatus status, long receivedContentLength);
    }

    public interface ILifeSpanHandler
    {
        bool OnBeforePopup(IWebBrowser browserControl, IBrowser browser, IFrame frame, string targetUrl, string targetFrameName, WindowOpenDisposition targetDisposition, bool userGesture, IPopupFeatures popupFeatures, IWindowInfo windowInfo, IBrowserSettings browserSettings, ref bool noJavascriptAccess, out IWebBrowser newBrowser);
        void OnAfterCreated(IWebBrowser browserControl, IBrowser browser);
        bool DoClose(IWebBrowser browserControl, IBrowser browser);
        void OnBeforeClose(IWebBrowser browserControl, IBrowser browser);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
        bool OnContextMenuCommand(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, CefMenuCommand commandId, CefEventFlags eventFlags);
        void OnContextMenuDismissed(IWebBrowser browserControl, IBrowser browser, IFrame frame);
        bool RunContextMenu(IWebBrowser browserControl, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model, IRunContextMenuCallback callback);
    }

    public interface IDisplayHandler
    {
        void OnAddressChanged(IWebBrowser browserControl, AddressChangedEventArgs addressChangedArgs);
        void OnTitleChanged(IWebBrowser browserControl, TitleChangedEventArgs titleChangedArgs);
        void OnFaviconUrlChange(IWebBrowser browserControl, IBrowser browser, IList<string> urls);
        void OnFullscreenModeChange(IWebBrowser browserControl, IBrowser browser, bool fullscreen);
        void OnStatusMessage(IWebBrowser browserControl, StatusMessageEventArgs statusMessageArgs);
        bool OnConsoleMessage(IWebBrowser browserControl, ConsoleMessageEventArgs consoleMessageArgs);
        bool OnAutoResize(IWebBrowser browserControl, IBrowser browser, Structs.Size newSize);
        bool OnTooltipChanged(IWebBrowser browserControl, ref string text);
    }

    public interface IFocusHandler
    {
        void OnGotFocus();
        bool OnSetFocus(CefFocusSource source);
        void OnTakeFocus(bool next);
    }

    public interface IKeyboardHandler
    {
        bool OnKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey);
        bool OnPreKeyEvent(IWebBrowser browserControl, IBrowser browser, KeyType type, int windowsKeyCode, int nativeKeyCode, CefEventFlags modifiers, bool isSystemKey, ref bool isKeyboardShortcut);
    }

    public interface IJsDialogHandler
    {
        bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, CefJsDialogType dialogType, string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage);
        bool OnJSBeforeUnload(IWebBrowser browserControl, IBrowser browser, string message, bool isReload, IJsDialogCallback callback);
        void OnResetDialogState(IWebBrowser browserControl, IBrowser browser);
        void OnDialogClosed(IWebBrowser browserControl, IBrowser browser);
    }
}
