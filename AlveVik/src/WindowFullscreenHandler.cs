/*
 * Makes a game window borderless full-screen on the screen it is on, and puts it back. Entering
 * keeps the window's style and rectangle, gives it a plain popup style and stretches it over the
 * whole screen (task bar included) on top of the other windows; leaving restores the kept style
 * and rectangle. While full-screen, the foreground window is polled, and FullScreenFocusChange
 * reports when the game window loses or regains the focus (e.g. Alt+Tab), on a timer thread.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace AlveVik
{
  public class WindowFullscreenHandler
  {
    const int FocusCheckIntervalInMilliseconds = 250;

    const int WS_POPUP = unchecked((int)0x80000000);
    const int WS_VISIBLE = 0x10000000;

    static readonly IntPtr HWND_TOP = IntPtr.Zero;
    const uint SWP_NOZORDER = 0x0004;
    const uint SWP_NOACTIVATE = 0x0010;
    const uint SWP_FRAMECHANGED = 0x0020;
    const uint SWP_SHOWWINDOW = 0x0040;

    [DllImport("user32.dll", SetLastError = true)]
    static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, uint uFlags);

    readonly IntPtr hwnd;
    readonly object stateLock = new object();
    System.Threading.Timer focusTimer;
    bool hadFocus;
    int savedStyle;
    NativeHelpers.RECT savedRect;

    public event EventHandler<FocusChangeEventArgs> FullScreenFocusChange;

    public bool Fullscreen { get; private set; }

    public WindowFullscreenHandler(IntPtr hwnd)
    {
      this.hwnd = hwnd;
    }

    public void SetFullscreen(bool fullscreen)
    {
      lock (stateLock)
      {
        if (fullscreen == Fullscreen)
        {
          return;
        }

        if (fullscreen)
        {
          EnterFullscreen();
        }
        else
        {
          LeaveFullscreen();
        }
      }
    }

    void EnterFullscreen()
    {
      savedStyle = NativeHelpers.GetWindowLong(hwnd, NativeHelpers.GWL.STYLE);
      NativeHelpers.GetWindowRect(hwnd, out savedRect);

      var screen = savedRect.Width > 0 && savedRect.Height > 0
        ? Screen.FromRectangle(Rectangle.FromLTRB(savedRect.Left, savedRect.Top, savedRect.Right, savedRect.Bottom))
        : Screen.PrimaryScreen;
      var bounds = screen.Bounds;

      // No caption, frame or child style: a top-level popup covering the screen.
      NativeHelpers.SetWindowLong(hwnd, NativeHelpers.GWL.STYLE, WS_POPUP | WS_VISIBLE);
      SetWindowPos(hwnd, HWND_TOP, bounds.X, bounds.Y, bounds.Width, bounds.Height, SWP_FRAMECHANGED | SWP_SHOWWINDOW);
      Fullscreen = true;

      hadFocus = true;
      focusTimer = new System.Threading.Timer(CheckFocus, null, FocusCheckIntervalInMilliseconds, FocusCheckIntervalInMilliseconds);
    }

    void LeaveFullscreen()
    {
      focusTimer?.Dispose();
      focusTimer = null;
      Fullscreen = false;

      NativeHelpers.SetWindowLong(hwnd, NativeHelpers.GWL.STYLE, savedStyle);
      SetWindowPos(hwnd, HWND_TOP, savedRect.Left, savedRect.Top, savedRect.Width, savedRect.Height,
        SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED | SWP_SHOWWINDOW);
    }

    void CheckFocus(object state)
    {
      FocusChangeEventArgs change = null;
      lock (stateLock)
      {
        if (!Fullscreen)
        {
          return;
        }

        var hasFocus = NativeHelpers.GetForegroundWindow() == hwnd;
        if (hasFocus != hadFocus)
        {
          hadFocus = hasFocus;
          change = new FocusChangeEventArgs(hasFocus ? FocusChangeEventArgs.FocusChange.Gained : FocusChangeEventArgs.FocusChange.Lost);
        }
      }

      if (change == null)
      {
        return;
      }

      try
      {
        FullScreenFocusChange?.Invoke(this, change);
      }
      catch (Exception e)
      {
        SingletonBase<LoggingManager>.Instance.LogException(e);
      }
    }
  }
}
