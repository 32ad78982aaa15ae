/*
 * Watches the windows on the desktop for moves and resizes. Initialize hooks the system's
 * location-change event (out of context, so the callback arrives through this thread's message
 * loop), and each change of a window itself, not of a part of it, raises WindowShapeChanged with
 * that window's handle. The game host uses it to keep a running game's window centred.
 */
using System;
using System.Runtime.InteropServices;

namespace AlveVik
{
    public class WindowFocusObserver : SingletonBase<WindowFocusObserver>
    {
        private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
        private const int OBJID_WINDOW = 0;
        private const int CHILDID_SELF = 0;

        public event EventHandler<HwndChangedEventArgs> WindowShapeChanged;

        private delegate void WinEventDelegate(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime);

        [DllImport("user32.dll")]
        private static extern IntPtr SetWinEventHook(uint eventMin, uint eventMax, IntPtr hmodWinEventProc, WinEventDelegate lpfnWinEventProc, uint idProcess, uint idThread, uint dwFlags);

        // Kept in a field so the callback is not collected while the hook is set.
        private WinEventDelegate winEventDelegate;
        private IntPtr winEventHook;

        public void Initialize()
        {
            winEventDelegate = OnWinEvent;
            winEventHook = SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE, IntPtr.Zero,
                winEventDelegate, 0, 0, WINEVENT_OUTOFCONTEXT);
        }

        private void OnWinEvent(IntPtr hWinEventHook, uint eventType, IntPtr hwnd, int idObject, int idChild, uint dwEventThread, uint dwmsEventTime)
        {
            if (idObject != OBJID_WINDOW || idChild != CHILDID_SELF || hwnd == IntPtr.Zero)
            {
                return;
            }

            WindowShapeChanged?.Invoke(this, new HwndChangedEventArgs(hwnd));
        }
    }
}
