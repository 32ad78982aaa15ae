/*
 * Tells the user that a game's dependencies could not be installed. OK closes it, and closing it
 * in any way raises OnDismissed once; the game host then gives up the launch and goes home.
 */
using System;
using System.Windows.Forms;

namespace AlveVik
{
    public class InstallDependenciesFailedDialog : CenteredDialog
    {
        private const string FailedText =
            "An error occured while installing the game dependencies, please try launching the game again";

        public event EventHandler OnDismissed;

        public InstallDependenciesFailedDialog()
            : base(FailedText, "OK")
        {
            Name = "InstallDependenciesFailedDialog";
            ControlBox = true;
            ActionButton.Click += (sender, e) => Close();
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            OnDismissed?.Invoke(this, EventArgs.Empty);
        }
    }
}
