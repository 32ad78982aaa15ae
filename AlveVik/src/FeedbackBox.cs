/*
 * The feedback dialog opened from the page: the user picks what kind of feedback it is and writes
 * it, and Send passes both to LoggingManager.LogFeedback, which posts them with the recent log.
 * Send does nothing while the text is blank, like the page's submitFeedback; Cancel closes
 * without sending.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace AlveVik
{
    public class FeedbackBox : Form
    {
        private static readonly string[] FeedbackTypes = { "Bug", "Suggestion", "Other" };

        private Label typeLabel;
        private ComboBox typeComboBox;
        private Label feedbackLabel;
        private TextBox feedbackTextBox;
        private Button sendButton;
        private Button cancelButton;

        public FeedbackBox()
        {
            InitializeComponent();

            typeComboBox.Items.AddRange(FeedbackTypes);
            typeComboBox.SelectedIndex = 0;
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            string feedback = feedbackTextBox.Text.Trim();
            if (feedback.Length == 0)
            {
                return;
            }

            SingletonBase<LoggingManager>.Instance.LogFeedback(typeComboBox.SelectedItem.ToString(), feedback);
            DialogResult = DialogResult.OK;
            Close();
        }

        private void InitializeComponent()
        {
            this.typeLabel = new Label();
            this.typeComboBox = new ComboBox();
            this.feedbackLabel = new Label();
            this.feedbackTextBox = new TextBox();
            this.sendButton = new Button();
            this.cancelButton = new Button();
            this.SuspendLayout();
            //
            // typeLabel
            //
            this.typeLabel.AutoSize = true;
            this.typeLabel.Location = new Point(12, 15);
            this.typeLabel.Name = "typeLabel";
            this.typeLabel.Text = "Feedback type";
            //
            // typeComboBox
            //
            this.typeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            this.typeComboBox.Location = new Point(120, 12);
            this.typeComboBox.Name = "typeComboBox";
            this.typeComboBox.Size = new Size(180, 21);
            this.typeComboBox.TabIndex = 0;
            //
            // feedbackLabel
            //
            this.feedbackLabel.AutoSize = true;
            this.feedbackLabel.Location = new Point(12, 45);
            this.feedbackLabel.Name = "feedbackLabel";
            this.feedbackLabel.Text = "Tell us what happened or what you would like to see";
            //
            // feedbackTextBox
            //
            this.feedbackTextBox.AcceptsReturn = true;
            this.feedbackTextBox.Location = new Point(12, 65);
            this.feedbackTextBox.Multiline = true;
            this.feedbackTextBox.Name = "feedbackTextBox";
            this.feedbackTextBox.ScrollBars = ScrollBars.Vertical;
            this.feedbackTextBox.Size = new Size(396, 160);
            this.feedbackTextBox.TabIndex = 1;
            //
            // sendButton
            //
            this.sendButton.Location = new Point(252, 236);
            this.sendButton.Name = "sendButton";
            this.sendButton.Size = new Size(75, 25);
            this.sendButton.TabIndex = 2;
            this.sendButton.Text = "Send";
            this.sendButton.Click += new EventHandler(this.SendButton_Click);
            //
            // cancelButton
            //
            this.cancelButton.DialogResult = DialogResult.Cancel;
            this.cancelButton.Location = new Point(333, 236);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 25);
            this.cancelButton.TabIndex = 3;
            this.cancelButton.Text = "Cancel";
            //
            // FeedbackBox
            //
            this.AcceptButton = this.sendButton;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(420, 273);
            this.Controls.Add(this.typeLabel);
            this.Controls.Add(this.typeComboBox);
            this.Controls.Add(this.feedbackLabel);
            this.Controls.Add(this.feedbackTextBox);
            this.Controls.Add(this.sendButton);
            this.Controls.Add(this.cancelButton);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FeedbackBox";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Send Feedback";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
