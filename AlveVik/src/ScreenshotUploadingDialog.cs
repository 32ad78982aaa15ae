/*
 * Shown while a game screenshot is uploaded. Its Cancel button raises Cancel; the upload
 * controller then hides the dialog and drops the share dialog that would follow the upload.
 */
using System;

namespace AlveVik
{
    public class ScreenshotUploadingDialog : CenteredDialog
    {
        private const string UploadingText = "Uploading screenshot, please wait...";

        public event EventHandler Cancel;

        public ScreenshotUploadingDialog()
            : base(UploadingText, "Cancel")
        {
            Name = "ScreenshotUploadingDialog";
            ActionButton.Click += (sender, e) => Cancel?.Invoke(this, EventArgs.Empty);
        }
    }
}
