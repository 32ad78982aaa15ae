using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlveVik
{
    /// <summary>
    /// Class that allows to drag Borderless Forms on the screen
    /// </summary>
    public class BorderlessDraggableForm
    {
        public nint Handle { get; }

        // provides capability to send commands when the form is being moved.
        [DllImport("user32.dll")]
        public static extern int SendMessage(nint hWnd, int msg, int wParam, int lParam);

        // provides capability to send commands 
        [DllImportAttribute("user32.dll")]
        public static extern bool ReleaseCapture();


        public BorderlessDraggableForm(Control form, params Control[] draggableControls)
        {
            Handle = form.Handle;

            form.MouseDown += new System.Windows.Forms.MouseEventHandler(HandleMovement);

            foreach (var draggableControl in draggableControls)
            {
                draggableControl.MouseDown += new System.Windows.Forms.MouseEventHandler(HandleMovement);
            }
        }

        protected void HandleMovement(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            ReleaseCapture();
            SendMessage(Handle, 0xa1, 0x2, 0);
        }
    }
}
