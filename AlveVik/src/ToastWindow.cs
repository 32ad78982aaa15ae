/*
 * Shows a notification pop-up with a picture, title and body in the bottom-right of the primary
 * screen's working area. RenderNotification fills the text, stores the app data and starts an
 * async image load, and only the load's completion shows the window and starts the lifetime timer.
 * When that timer fires, the toast hides at once unless the cursor is over it; otherwise a 10 ms
 * cursor poll hides it once the cursor leaves. Impression, hover, click and close-button events
 * are each logged with the stored app id.
 */
namespace AlveVik
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Drawing;

    internal class ToastWindow : ToolWindow
    {
        // All in milliseconds
        private const int ToastLifetimeInMilliseconds = 10000;
        /// <summary>
        /// Polling period while hovered; this timer runs only from MouseEnter until the cursor is
        /// found outside the window bounds.
        /// </summary>
        private const int CursorCheckIntervalInMilliseconds = 10;

        // All in pixels
        private const int PixelsFromBottom = 12;

        private const string ImpressionEventName = "impression";
        private const string ClickEventName = "click";
        private const string HoverEventName = "hover";
        private const string XoutEventName = "xout";

        // At most one of these is true at any given time
        private bool timeout;
        private bool hover;

        /// <summary>
        /// Both are set by RenderNotification and read later by the logging calls and LoadApp, so
        /// they always describe the toast currently being shown.
        /// </summary>
        private string appId;
        private string appRequestIds;

        private readonly Timer toastLifetimeTimer;
        private readonly Timer cursorCheckTimer;

        private IContainer components;
        private PictureBox ProfilePicture;
        private Label TitleText;
        private Label BodyText;
        private PictureBox XOut;

        public MainForm MainForm { get; set; }

        public ToastWindow()
        {
            InitializeComponent();

            CreateHandle();

            // The handler ignores e, so the toast is shown when the load finishes whatever its
            // outcome; this is the only place StartToastDisplay is called.
            this.ProfilePicture.LoadCompleted += (sender, e) =>
                {
                    StartToastDisplay();
                };

            this.toastLifetimeTimer = new Timer() { Interval = ToastLifetimeInMilliseconds };
            this.toastLifetimeTimer.Tick += (sender, e) =>
            {
                ToastTimeout();
            };

            this.cursorCheckTimer = new Timer() { Interval = CursorCheckIntervalInMilliseconds };
            this.cursorCheckTimer.Tick += (sender, e) =>
            {
                CheckIfCursorLeftToast();
            };
        }

        /// <summary>
        /// Sealing means the call in the constructor cannot reach an override in a derived class.
        /// </summary>
        protected sealed override void CreateHandle()
        {
            base.CreateHandle();
        }

        /// <summary>
        /// Hiding first stops both timers, so a toast that is still up cannot time out against the
        /// new content while the new image loads.
        /// </summary>
        public void RenderNotification(string titleText, string bodyText, string appId, string imageUrl, string appRequestIds)
        {
            StopToastDisplay();

            // Render body
            this.TitleText.Text = titleText;
            this.BodyText.Text = bodyText;

            // Store notif data
            this.appId = appId;
            this.appRequestIds = appRequestIds;

            // Load the image; the toast is shown once it has loaded
            this.ProfilePicture.ImageLocation = imageUrl;
            this.ProfilePicture.LoadAsync();
        }

        private void StartToastDisplay()
        {
            // init state vars
            this.timeout = this.hover = false;

            // With a 1920x1040 working area and the 315x106 window, x = 1920 - 315 = 1605 and y =
            // 1040 - (106 + 12) = 922, so the right edge meets the working area's edge and the
            // bottom sits 12 pixels above its bottom.
            int x = Screen.PrimaryScreen.WorkingArea.Right - this.Width;
            int y = Screen.PrimaryScreen.WorkingArea.Bottom - (this.Height + ToastWindow.PixelsFromBottom);
            this.Location = new Point(x, y);
            this.TopMost = true;

            this.toastLifetimeTimer.Start();

            this.Show();

            // Log impression
            LoggingManager.Instance.LogNotificationToast(this.appId, ImpressionEventName);
        }

        private void StopToastDisplay()
        {
            this.toastLifetimeTimer.Stop();
            this.cursorCheckTimer.Stop();

            this.Hide();
        }

        /// <summary>
        /// Stopping the lifetime timer makes the timeout fire once per display; with hover set,
        /// teardown is left to CheckIfCursorLeftToast.
        /// </summary>
        private void ToastTimeout()
        {
            this.toastLifetimeTimer.Stop();
            this.timeout = true;

            // We got a timeout with no hover.  Tear the toast down.
            if (!this.hover)
            {
                this.StopToastDisplay();

                NotificationManager.Instance.SignalImplicitNotificationClose();
            }
        }

        private void CheckIfCursorLeftToast()
        {
            // Bounds and Cursor.Position are both in screen coordinates because the toast is a
            // top-level window.
            if (!this.Bounds.Contains(Cursor.Position))
            {
                // Cursor's no longer over the toast.  Set state vars and stop polling.
                this.cursorCheckTimer.Stop();
                this.hover = false;

                // We had a timeout WITH hover.  Tear the toast down.
                if (this.timeout)
                {
                    this.StopToastDisplay();

                    NotificationManager.Instance.SignalImplicitNotificationClose();
                }
            }
        }

        private void LoadApp()
        {
            MainForm.NativeNotifClick(this.appId, this.appRequestIds);
        }

        private void ToastWindow_MouseEnter(object sender, EventArgs e)
        {
            // Cursor's hovering over the toast.  Set state vars and start polling to detect when the cursor leaves the toast.
            this.hover = true;
            this.cursorCheckTimer.Start();

            // Log hover
            LoggingManager.Instance.LogNotificationToast(this.appId, HoverEventName);
        }

        /// <summary>
        /// The form, title, body and picture all route here, so a click anywhere but the close
        /// button opens the game; the toast is hidden before MainForm handles the click.
        /// </summary>
        private void ToastWindow_MouseClick(object sender, MouseEventArgs e)
        {
            this.StopToastDisplay();
            this.LoadApp();

            // Log click
            LoggingManager.Instance.LogNotificationToast(this.appId, ClickEventName);
            NotificationManager.Instance.SignalNotificationClick();
        }

        private void XOut_MouseEnter(object sender, EventArgs e)
        {
            this.XOut.Image = AlveVik.Properties.Resources.toast_xout_hover;
        }

        private void XOut_MouseLeave(object sender, EventArgs e)
        {
            this.XOut.Image = AlveVik.Properties.Resources.toast_xout;
        }

        /// <summary>
        /// Hides without calling LoadApp, and logs with the app id of the toast being closed.
        /// </summary>
        private void XOut_MouseClick(object sender, MouseEventArgs e)
        {
            this.StopToastDisplay();

            // Log click
            LoggingManager.Instance.LogNotificationToast(this.appId, XoutEventName);
            NotificationManager.Instance.SignalExplicitNotificationClose();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// All controls sit inside a 12-pixel padding; BodyText auto-sizes up to 238x68 and the
        /// form grows and shrinks with it, which changes the Height used for positioning.
        /// </summary>
        private void InitializeComponent()
        {
            this.TitleText = new Label();
            this.BodyText = new Label();
            this.XOut = new PictureBox();
            this.ProfilePicture = new PictureBox();
            ((ISupportInitialize)(this.XOut)).BeginInit();
            ((ISupportInitialize)(this.ProfilePicture)).BeginInit();
            this.SuspendLayout();
            //
            // TitleText
            //
            this.TitleText.AutoEllipsis = true;
            this.TitleText.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.TitleText.Location = new Point(64, 12);
            this.TitleText.Margin = new Padding(0);
            this.TitleText.Name = "TitleText";
            this.TitleText.Size = new Size(223, 28);
            this.TitleText.TabIndex = 1;
            this.TitleText.Text = "Title";
            this.TitleText.UseMnemonic = false;
            this.TitleText.MouseClick += new MouseEventHandler(this.ToastWindow_MouseClick);
            //
            // BodyText
            //
            this.BodyText.AutoEllipsis = true;
            this.BodyText.AutoSize = true;
            this.BodyText.Font = new Font("Segoe UI", 13F, FontStyle.Regular, GraphicsUnit.Pixel, ((byte)(0)));
            this.BodyText.ForeColor = Color.FromArgb(231, 234, 243);
            this.BodyText.Location = new Point(65, 32);
            this.BodyText.Margin = new Padding(0);
            this.BodyText.MaximumSize = new Size(238, 68);
            this.BodyText.Name = "BodyText";
            this.BodyText.Size = new Size(37, 17);
            this.BodyText.TabIndex = 2;
            this.BodyText.Text = "Body";
            this.BodyText.UseMnemonic = false;
            this.BodyText.MouseClick += new MouseEventHandler(this.ToastWindow_MouseClick);
            //
            // XOut
            //
            this.XOut.BackColor = Color.Transparent;
            this.XOut.Image = AlveVik.Properties.Resources.toast_xout;
            this.XOut.Location = new Point(287, 12);
            this.XOut.Margin = new Padding(0);
            this.XOut.Name = "XOut";
            this.XOut.Padding = new Padding(3);
            this.XOut.Size = new Size(16, 16);
            this.XOut.SizeMode = PictureBoxSizeMode.StretchImage;
            this.XOut.TabIndex = 3;
            this.XOut.TabStop = false;
            this.XOut.MouseClick += new MouseEventHandler(this.XOut_MouseClick);
            this.XOut.MouseEnter += new EventHandler(this.XOut_MouseEnter);
            this.XOut.MouseLeave += new EventHandler(this.XOut_MouseLeave);
            //
            // ProfilePicture
            //
            this.ProfilePicture.BackColor = Color.White;
            this.ProfilePicture.Location = new Point(12, 12);
            this.ProfilePicture.Margin = new Padding(0, 0, 12, 0);
            this.ProfilePicture.Name = "ProfilePicture";
            this.ProfilePicture.Size = new Size(40, 40);
            this.ProfilePicture.SizeMode = PictureBoxSizeMode.StretchImage;
            this.ProfilePicture.TabIndex = 0;
            this.ProfilePicture.TabStop = false;
            this.ProfilePicture.MouseClick += new MouseEventHandler(this.ToastWindow_MouseClick);
            //
            // ToastWindow
            //
            this.AutoScaleDimensions = new SizeF(96F, 96F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSize = true;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BackColor = Color.FromArgb(18, 25, 36);
            this.ClientSize = new Size(315, 106);
            this.Controls.Add(this.XOut);
            this.Controls.Add(this.BodyText);
            this.Controls.Add(this.TitleText);
            this.Controls.Add(this.ProfilePicture);
            this.Cursor = Cursors.Hand;
            this.Font = new Font("Segoe UI Semibold", 15F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "ToastWindow";
            this.Padding = new Padding(12);
            this.RightToLeftLayout = true;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "ToastWindow";
            this.TopMost = true;
            this.MouseClick += new MouseEventHandler(this.ToastWindow_MouseClick);
            this.MouseEnter += new EventHandler(this.ToastWindow_MouseEnter);
            ((ISupportInitialize)(this.XOut)).EndInit();
            ((ISupportInitialize)(this.ProfilePicture)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
