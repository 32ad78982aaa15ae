using System.Windows.Forms;

namespace AlveVik
{
    // This needs to have this namespace so that NativeHelper.EnumThreadWindows can
    // find our forms with the window caption.
    public class ToolWindow : Form
    {
        // Create window as WS_EX_NOACTIVATE to prevent it from stealing focus from game.
        // WS_EX_TOOLWINDOW to prevent the app from showing in the alt-key menu.
        protected override CreateParams CreateParams
        {
            get
            {
                var cp = base.CreateParams;
                cp.ExStyle |= (int)(NativeHelpers.WindowStylesEx.WS_EX_NOACTIVATE | NativeHelpers.WindowStylesEx.WS_EX_TOOLWINDOW);
                return cp;
            }
        }
    }
}
