/*
 * Custom CefSharp handler for JavaScript dialogs: ordinary alert, confirm and prompt dialogs keep
 * CEF's default behaviour, while beforeunload prompts are answered automatically so the page
 * always leaves without asking the user.
 */
using CefSharp;

namespace AlveVik 
{
    class JSDialogHandlerOverride : IJsDialogHandler
    {

        #region IJsDialogHandler members

        public bool OnJSDialog(IWebBrowser browserControl, IBrowser browser, string originUrl, CefJsDialogType dialogType,
            string messageText, string defaultPromptText, IJsDialogCallback callback, ref bool suppressMessage)
        {
            // Returning false leaves the dialog to CEF's default handling.
            return false;
        }

        /// <remarks>
        /// Enable the beforeunload javascript event.
        /// See <a href="http://developer.mozilla.org/en/docs/DOM:window.onbeforeunload">here</a>.
        /// </remarks>
        public bool OnJSBeforeUnload(IWebBrowser browserControl, IBrowser browser, string message, bool isReload, IJsDialogCallback callback)
        {
            // Continue(true) allows the unload, and returning true marks the prompt as handled, so
            // no dialog is shown.
            callback.Continue(true);
            return true;
        }

        public void OnResetDialogState(IWebBrowser browserControl, IBrowser browser)
        {
        }

        public void OnDialogClosed(IWebBrowser browserControl, IBrowser browser)
        {
        }

        #endregion IJsDialogHandler members
    }
}
