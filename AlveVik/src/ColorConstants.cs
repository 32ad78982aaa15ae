/*
 * Shared palette of fully opaque colors: each has alpha 255 plus red, green and blue values.
 */
using System.Drawing;

namespace AlveVik
{
    public static class ColorConstants
    {
        /// <summary>
        /// These fields are static but not readonly, so assigning one changes the color for every
        /// later reader.
        /// </summary>
        public static Color BackgroundDark = Color.FromArgb(255, 20, 24, 35);
        public static Color BackgroundMedium = Color.FromArgb(255, 30, 45, 77);
        public static Color BackgroundLight = Color.FromArgb(255, 47, 68, 133);
        public static Color FBUIAccentBlue = Color.FromArgb(255, 64, 128, 255);
        public static Color OffWhite = Color.FromArgb(255, 201, 208, 220);
        public static Color TextboxBackground = Color.FromArgb(255, 231, 234, 242);
        public static Color FigDarkCards = Color.FromArgb(255, 10, 10, 10);
    }
}
