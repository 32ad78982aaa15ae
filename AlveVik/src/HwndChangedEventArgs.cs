/*
 * Carries a window handle to HwndChanged subscribers; it can be IntPtr.Zero.
 */
using System;

namespace AlveVik
{
    public class HwndChangedEventArgs : EventArgs
    {
        public IntPtr NewHandle { get; }

        public HwndChangedEventArgs(IntPtr newHandle)
        {
            NewHandle = newHandle;
        }
    }
}
