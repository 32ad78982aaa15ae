/*
 * Uploads a scaled screenshot to a fixed endpoint as a multipart form, showing a cancellable
 * uploading dialog on the UI thread meanwhile. When the reply contains a photo_id and the user did
 * not cancel, a share dialog opens and the uploading dialog is hidden once that dialog appears;
 * otherwise it is hidden straight away. ScreenshotUploadCompleted fires on every completion.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using Newtonsoft.Json;

namespace AlveVik
{
    /// <summary>
    /// POSTs the JSON response of the form to the provided Uri. At the minimum the message gets passed back,
    /// which is useful to display status/errors back to the user. If an error occurs, a dialog box is presented
    /// with the message to the user.
    /// </summary>
    public class ScreenShotUploadController : UploadMultipartFormAsyncController
    {
        private readonly string sessionId;
        private readonly ScreenShot screenShot;
        private readonly MainForm mainForm;
        public EventHandler ScreenshotUploadCompleted;
        private ScreenshotUploadingDialog uploadingDialog;
        /// <summary>
        /// Set only by the dialog's Cancel; it does not stop the request here, it only suppresses
        /// the share dialog when the upload completes.
        /// </summary>
        private bool cancel;
        private readonly int width;

        public ScreenShotUploadController(MainForm mainForm, string sessionId, ScreenShot screenShot, int width)
            : base("/games/desktop/screenshot_upload/", ResponseType.Json)
        {
            this.sessionId = sessionId;
            this.screenShot = screenShot;
            this.mainForm = mainForm;
            this.width = width;
        }

        public void StartRequest()
        {
            cancel = false;
            // Invoke waits for the UI thread, so the dialog exists before the request starts and
            // before OnCancel or TakeDownUploadingDialog touch it.
            mainForm.Invoke(new Action(() =>
            {
                uploadingDialog = new ScreenshotUploadingDialog();
                uploadingDialog.Cancel += OnCancel;
                uploadingDialog.ShowAndCenter(mainForm);
            }));

            // Properly handle variable window sizes.
            var imageWidth = Math.Min(width, screenShot.ImageSize.Width);

            // The width is capped at the image's own width, so a 1920-wide image requested at 1280
            // is scaled down, while an 800-wide one stays at 800 rather than being enlarged.
            multipartFormPOSTBodyBuilder.AddTextValue("session_id", sessionId)
                .AddFileValue("image", screenShot.GameName, screenShot.ImageData(imageWidth), "image/png");
            StartRequest(string.Empty);
        }

        private void OnCancel(object sender, System.EventArgs args)
        {
            cancel = true;
            uploadingDialog.Hide();
            // Unsubscribing keeps a repeated Cancel from running this handler again.
            uploadingDialog.Cancel -= OnCancel;
        }

        protected override void UploadCompleted(IDictionary<string, string> upload)
        {
            // Raised before the cancel and photo_id checks, so listeners hear about every
            // completion.
            ScreenshotUploadCompleted?.Invoke(this, new System.EventArgs());
            
            // Show the dialog box, helps to eliminate background resizing problems.
            if (!cancel && upload.ContainsKey("photo_id"))
            {
                // The uploading dialog stays up until the share dialog reports it is displayed.
                var pluginDialog = new SocialPluginBrowserDialog();
                var photoId = upload["photo_id"];
                var gameShare = new GameShareRequest
                {
                    AppId = GameEnvironment.CurrentGameId,
                    PhotoId = photoId
                };
                var response = new GameShareResponse();
                // Subscribed before GameShare so the DialogDisplayed notification cannot be
                // missed.
                pluginDialog.DialogDisplayed += OnShareDialogDisplayed;
                pluginDialog.GameShare(mainForm, gameShare, response);                
            }
            else
            {
                TakeDownUploadingDialog();
            }
        }

        protected  void OnShareDialogDisplayed(object sender, System.EventArgs args)
        {
            var dialog = sender as SocialPluginBrowserDialog;
            // The handler removes itself so later displays of the same dialog do not hide the
            // uploading dialog again.
            if (dialog != null) { dialog.DialogDisplayed -= OnShareDialogDisplayed; }
            TakeDownUploadingDialog();
        }

        private void TakeDownUploadingDialog()
        {
            // Marshalled with Invoke because completion may arrive off the UI thread.
            mainForm.Invoke(new Action(() =>
            {
                uploadingDialog.Hide();
            }));
        }
    }
}
