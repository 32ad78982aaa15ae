/*
 * Shows a one-line hint near the top of the primary screen and hides it after 3 seconds, on a
 * click, or when a hovering cursor leaves after the time is up. RenderNotification hides any
 * current hint, sets the text and shows the window at once, starting the lifetime timer. An ESC
 * key press is passed on to OnEscape subscribers rather than closing the window itself.
 */
namespace AlveVik
{
    using System;
    using System.ComponentModel;
    using System.Windows.Forms;
    using System.Drawing;

    // Tooltip window used to display innstructional text.  The window is placed at the top of the screen
    // and centered horizontally, is open for TooltipLifetimeInMilliseconds.  If the user is hovering over
    // the tooltip when the time passes, it is closed when the cursor is moved away from the
    // window instead.  The cursor is polled every CursorCheckIntervalInMilliseconds while hovering.
    public class TooltipWindow : ToolWindow
    {
        /// <summary>
        /// Raised with the key press arguments when ESC is typed while the window has focus; the
        /// window does nothing else with the key.
        /// </summary>
        public event EventHandler OnEscape;

        // All in milliseconds
        private const int TooltipLifetimeInMilliseconds = 3000;
        private const int CursorCheckIntervalInMilliseconds = 10;

        // All in pixels
        private const int PixelsFromTop = 30;

        // At most one of these is true at any given time
        private bool timeout;
        private bool hover;

        private readonly Timer tooltipLifetimeTimer;
        private readonly Timer cursorCheckTimer;

        private IContainer components;
        public Label BodyText;

        public TooltipWindow()
        {
            InitializeComponent();

            CreateHandle();

            // Both are Windows Forms timers, so their ticks run on the UI thread alongside the
            // mouse handlers that change timeout and hover.
            this.tooltipLifetimeTimer = new Timer() { Interval = TooltipLifetimeInMilliseconds };
            this.tooltipLifetimeTimer.Tick += (sender, e) =>
                {
                    TooltipTimeout();
                };

            this.cursorCheckTimer = new Timer() { Interval = CursorCheckIntervalInMilliseconds };
            this.cursorCheckTimer.Tick += (sender, e) =>
                {
                    CheckIfCursorLeftTooltip();
                };

            this.KeyPress += HandleKeyPress;
        }

        protected sealed override void CreateHandle()
        {
            base.CreateHandle();
        }

        /// <summary>
        /// Calling this again while a hint is up restarts the 3-second lifetime from zero with the
        /// new text.
        /// </summary>
        public void RenderNotification(string bodyText)
        {
            StopTooltipDisplay();

            // Render body
            this.BodyText.Text = bodyText;

            StartTooltipDisplay();
        }

        private void StartTooltipDisplay()
        {
            // init state vars
            this.timeout = this.hover = false;

            // With a working area whose right edge is 1920 and the 800-pixel-wide window, x =
            // (1920 - 800) / 2 = 560, leaving 560 pixels on each side; y stays 30 whatever the
            // screen size.
            int x = (Screen.PrimaryScreen.WorkingArea.Right - this.Width) / 2;
            int y = TooltipWindow.PixelsFromTop;
            this.Location = new Point(x, y);

            // Start the timer
            this.tooltipLifetimeTimer.Start();

            // Display the window
            NativeHelpers.ShowWindow(this.Handle, 4);
        }

        public void StopTooltipDisplay()
        {
            this.tooltipLifetimeTimer.Stop();
            this.cursorCheckTimer.Stop();

            this.Hide();
        }

        /// <summary>
        /// Public, so callers can end the lifetime early; if the cursor is over the window only the
        /// flag is set and CheckIfCursorLeftTooltip hides it later.
        /// </summary>
        public void TooltipTimeout()
        {
            this.tooltipLifetimeTimer.Stop();
            this.timeout = true;

            // We got a timeout with no hover.  Tear the toast down.
            if (!this.hover)
            {
                this.StopTooltipDisplay();
            }
        }

        private void HandleKeyPress(object sender, KeyPressEventArgs e)
        {
            if (27 == e.KeyChar) // ESC
            {
                OnEscape?.Invoke(sender, e);
            }
        }

        /// <summary>
        /// Runs every 10 ms only after MouseEnter; once the cursor is outside Bounds polling stops,
        /// and the window hides only if the lifetime had already run out.
        /// </summary>
        private void CheckIfCursorLeftTooltip()
        {
            if (!this.Bounds.Contains(Cursor.Position))
            {
                // Cursor's no longer over the toast.  Set state vars and stop polling.
                this.cursorCheckTimer.Stop();
                this.hover = false;

                // We had a timeout WITH hover.  Tear the toast down.
                if (this.timeout)
                {
                    this.StopTooltipDisplay();
                }
            }
        }

        private void TooltipWindow_MouseEnter(object sender, EventArgs e)
        {
            // Cursor's hovering over the toast.  Set state vars and start polling to detect when the cursor leaves the toast.
            this.hover = true;
            this.cursorCheckTimer.Start();
        }

        /// <summary>
        /// The window and BodyText both route here, and BodyText fills the window, so a click
        /// anywhere on the hint hides it at once.
        /// </summary>
        private void TooltipWindow_MouseClick(object sender, MouseEventArgs e)
        {
            this.StopTooltipDisplay();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            if (disposing)
            {
                this.tooltipLifetimeTimer.Dispose();
                this.cursorCheckTimer.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// BodyText docks to fill the area inside the 18-pixel padding and centres its text,
        /// cutting long text with an ellipsis; the client size starts at 800x90.
        /// </summary>
        private void InitializeComponent()
        {
            this.BodyText = new Label();
            this.SuspendLayout();
            //
            // BodyText
            //
            this.BodyText.AutoEllipsis = true;
            this.BodyText.Dock = DockStyle.Fill;
            this.BodyText.Font = new Font("Segoe UI", 26F, FontStyle.Bold, GraphicsUnit.Pixel, ((byte)(0)));
            this.BodyText.ForeColor = Color.FromArgb(231, 234, 243);
            this.BodyText.Location = new Point(18, 18);
            this.BodyText.Margin = new Padding(0);
            this.BodyText.Name = "BodyText";
            this.BodyText.Size = new Size(764, 54);
            this.BodyText.TabIndex = 2;
            this.BodyText.Text = "Body";
            this.BodyText.TextAlign = ContentAlignment.MiddleCenter;
            this.BodyText.UseMnemonic = false;
            this.BodyText.MouseClick += new MouseEventHandler(this.TooltipWindow_MouseClick);
            //
            // TooltipWindow
            //
            this.AutoScaleDimensions = new SizeF(144F, 144F);
            this.AutoScaleMode = AutoScaleMode.Dpi;
            this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.BackColor = Color.FromArgb(18, 25, 36);
            this.ClientSize = new Size(800, 90);
            this.Controls.Add(this.BodyText);
            this.Cursor = Cursors.Hand;
            this.Font = new Font("Segoe UI Semibold", 20F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(0)));
            this.ForeColor = Color.White;
            this.FormBorderStyle = FormBorderStyle.None;
            this.Margin = new Padding(4);
            this.Name = "TooltipWindow";
            this.Padding = new Padding(18);
            this.RightToLeftLayout = true;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = "TooltipWindow";
            this.TopMost = true;
            this.MouseClick += new MouseEventHandler(this.TooltipWindow_MouseClick);
            this.MouseEnter += new EventHandler(this.TooltipWindow_MouseEnter);
            this.ResumeLayout(false);
        }
    }
}
