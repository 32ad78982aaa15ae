using System.Drawing;

namespace AlveVik
{
    class DPIHelper
    {
        public const int DefaultDPI = 96;
        public const int MagicDPINumber = 24;

        public static float GetDPIScale(Graphics graphics)
        {
            return (float)(DefaultDPI) / graphics.DpiX;
        }
    }
}
