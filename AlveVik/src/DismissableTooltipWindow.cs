/*
 * A TooltipWindow with a "Don't show again" link under its text. Clicking the link hides the hint
 * and stores true in FBSettings under the key given to the constructor; from then on (also in
 * later runs) RenderNotification shows nothing.
 */
namespace AlveVik
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    public class DismissableTooltipWindow : TooltipWindow
    {
        private const string DontShowAgainText = "Don't show again";

        private readonly string settingKey;
        private readonly LinkLabel dontShowAgainLink;

        public DismissableTooltipWindow(string settingKey)
        {
            this.settingKey = settingKey;

            this.dontShowAgainLink = new LinkLabel
            {
                Dock = DockStyle.Bottom,
                AutoSize = false,
                Height = 24,
                Margin = new Padding(0),
                Text = DontShowAgainText,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 14F, FontStyle.Regular, GraphicsUnit.Pixel),
                LinkColor = Color.FromArgb(150, 160, 180),
                ActiveLinkColor = Color.White,
                LinkBehavior = LinkBehavior.HoverUnderline,
                UseMnemonic = false,
            };
            this.dontShowAgainLink.LinkClicked += HandleDontShowAgainClicked;

            this.SuspendLayout();
            this.Controls.Add(this.dontShowAgainLink);
            // Room for the link under the text, which keeps its height.
            this.ClientSize = new Size(this.ClientSize.Width, this.ClientSize.Height + this.dontShowAgainLink.Height);
            this.ResumeLayout(true);
        }

        private bool Dismissed
        {
            get { return SingletonBase<FBSettings>.Instance.GetValue<bool>(this.settingKey); }
        }

        /// <summary>
        /// Shows the hint as TooltipWindow does, unless the user chose not to see it again.
        /// </summary>
        public new void RenderNotification(string bodyText)
        {
            if (this.Dismissed)
            {
                StopTooltipDisplay();
                return;
            }

            base.RenderNotification(bodyText);
        }

        private void HandleDontShowAgainClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            SingletonBase<FBSettings>.Instance.SetValue(this.settingKey, true);
            StopTooltipDisplay();
        }
    }
}
