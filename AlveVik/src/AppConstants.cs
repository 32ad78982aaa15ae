/*
 * Holds a compile-time application id constant for the rest of the program.
 */
namespace AlveVik
{
    internal class AppConstants
    {
        public const string AppId = "YOUR_APP_ID";
    }
}
