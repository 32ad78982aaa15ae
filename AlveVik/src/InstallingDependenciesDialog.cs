/*
 * Shown while a game's dependencies (from its Gameroom/config.json) are being installed; it has
 * no button, and the game host hides it when the installer finishes or fails.
 */
namespace AlveVik
{
    public class InstallingDependenciesDialog : CenteredDialog
    {
        private const string InstallingText = "Installing game dependencies, please wait...";

        public InstallingDependenciesDialog()
            : base(InstallingText, null)
        {
            Name = "InstallingDependenciesDialog";
        }
    }
}
