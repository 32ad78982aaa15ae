/*
 * Holds the status text shown to the user while the updater runs or fails.
 */
namespace AlveVik
{
    class UpdaterConstants
    {
        // Status Messages.
        public const string UpdateText = "Updating Gameroom, please wait...";
        public const string UpdateError = 
            "An error occured while updating, please try installing Gameroom again";
    }
}
