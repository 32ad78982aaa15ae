/*
 * Returns the ratio of 96 to a surface's horizontal DPI; at 144 DPI it gives about 0.667, a factor
 * that maps device sizes back to 96-DPI units.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AlveVik
{
    class DPIHelper
    {
        public const int DefaultDPI = 96;
        public const int MagicDPINumber = 24;

        public static float GetDPIScale(Graphics graphics)
        {
            return DefaultDPI / graphics.DpiX;
        }

        public static float GetDPIScale(Control control)
        {
            using (Graphics graphics = control.CreateGraphics())
            {
                return GetDPIScale(graphics);
            }
        }
    }
}
