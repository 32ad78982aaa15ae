/*
 * The small modeless message dialogs of the game paths: a line of text and at most one button,
 * shown over the main window. ShowAndCenter may be called from any thread; it shows the dialog on
 * the owner's UI thread, centred on the owner (or on the owner's screen while the owner is hidden
 * or minimized), and brings it to the front.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlveVik
{
    public class CenteredDialog : Form
    {
        private const string DialogTitle = "Gameroom";

        private Label messageLabel;
        protected Button ActionButton;

        protected CenteredDialog(string message, string buttonText)
        {
            InitializeComponent(message, buttonText);
        }

        public void ShowAndCenter(Form owner)
        {
            owner.SafeBeginInvoke(() =>
            {
                Rectangle area = owner.Visible && owner.WindowState != FormWindowState.Minimized
                    ? owner.Bounds
                    : Screen.FromControl(owner).WorkingArea;
                Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);

                if (!Visible)
                {
                    Show(owner);
                }
                Activate();
            });
        }

        private void InitializeComponent(string message, string buttonText)
        {
            this.messageLabel = new Label();
            this.SuspendLayout();
            //
            // messageLabel
            //
            this.messageLabel.Location = new Point(16, 16);
            this.messageLabel.Name = "messageLabel";
            this.messageLabel.Size = new Size(328, 48);
            this.messageLabel.Text = message;
            this.messageLabel.TextAlign = ContentAlignment.MiddleCenter;
            this.messageLabel.UseMnemonic = false;
            this.Controls.Add(this.messageLabel);
            //
            // ActionButton
            //
            int height = 80;
            if (buttonText != null)
            {
                this.ActionButton = new Button();
                this.ActionButton.Location = new Point(142, 76);
                this.ActionButton.Name = "ActionButton";
                this.ActionButton.Size = new Size(75, 25);
                this.ActionButton.TabIndex = 0;
                this.ActionButton.Text = buttonText;
                this.Controls.Add(this.ActionButton);
                this.AcceptButton = this.ActionButton;
                this.CancelButton = this.ActionButton;
                height = 113;
            }
            //
            // CenteredDialog
            //
            this.ClientSize = new Size(360, height);
            this.ControlBox = false;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.Manual;
            this.Text = DialogTitle;
            this.ResumeLayout(false);
        }
    }
}
