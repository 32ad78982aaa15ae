using System.Drawing;
using System.Globalization;
using System.Resources;

namespace AlveVik.Properties
{
    /// <summary>
    /// The program's images and icon, read from the embedded Properties/Resources.resx (blank
    /// placeholder art).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("AlveVik.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// The splash screen logo (423×67).
        /// </summary>
        internal static Bitmap gameroom_brand => (Bitmap)ResourceManager.GetObject("gameroom_brand", Culture);

        /// <summary>
        /// The tray icon.
        /// </summary>
        internal static Icon fb_games => (Icon)ResourceManager.GetObject("fb_games", Culture);

        /// <summary>
        /// The toast's close button (16×16).
        /// </summary>
        internal static Bitmap toast_xout => (Bitmap)ResourceManager.GetObject("toast_xout", Culture);

        /// <summary>
        /// The toast's close button under the pointer (16×16).
        /// </summary>
        internal static Bitmap toast_xout_hover => (Bitmap)ResourceManager.GetObject("toast_xout_hover", Culture);
    }
}
