using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AlveVik
{
    /// <summary>
    /// user32/kernel32 declarations, constants and small wrappers used across the client.
    /// </summary>
    public static class NativeHelpers
    {
        #region Messages

        public const int WM_SYSCOMMAND = 0x0112;
        public const int WM_HOTKEY = 0x0312;
        public const int SC_MINIMIZE = 0xF020;
        public const int SC_MAXIMIZE = 0xF030;
        public const int SC_KEYMENU = 0xF100;

        private const int WM_ACTIVATE = 0x0006;
        private const int WA_INACTIVE = 0;
        private const int WA_ACTIVE = 1;

        // The client's own messages, in the WM_APP range. WM_ARCADESCHEME and WM_LOADGAME carry
        // one character per message in wParam; a final 94 ('^') ends the sequence.
        private const int WM_APP = 0x8000;
        public const int WM_ARCADESCHEME = WM_APP + 1;
        public const int WM_LOADGAME = WM_APP + 2;
        public const int WM_NOTIFTRAY = WM_APP + 3;

        public const int EndOfSequence = 94;

        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        private const uint MF_STRING = 0x00000000;
        private const uint MF_SEPARATOR = 0x00000800;

        private const uint THREAD_TERMINATE = 0x0001;

        #endregion Messages

        #region Types

        public enum SW : uint
        {
            HIDE = 0,
            SHOW = 5,
        }

        public enum GWL : int
        {
            STYLE = -16,
            USERDATA = -21,
        }

        [Flags]
        public enum WindowStyles : uint
        {
            WS_CHILD = 0x40000000,
        }

        [Flags]
        public enum WindowStylesEx : uint
        {
            WS_EX_TOOLWINDOW = 0x00000080,
            WS_EX_NOACTIVATE = 0x08000000,
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public int Width { get { return Right - Left; } }
            public int Height { get { return Bottom - Top; } }
        }

        /// <summary>
        /// EnumWindows/EnumChildWindows callback: return non-zero to go on, zero to stop.
        /// </summary>
        public delegate int EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        #endregion Types

        #region user32

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, uint nCmdShow);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int GetWindowLong(IntPtr hWnd, GWL nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, GWL nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool MoveWindow(IntPtr hWnd, int x, int y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool EnumChildWindows(IntPtr hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("user32.dll")]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool AppendMenu(IntPtr hMenu, uint uFlags, IntPtr uIDNewItem, string lpNewItem);

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        #endregion user32

        #region kernel32

        [DllImport("kernel32")]
        public static extern uint GetCurrentThreadId();

        [DllImport("kernel32", SetLastError = true)]
        private static extern IntPtr OpenThread(uint dwDesiredAccess, bool bInheritHandle, uint dwThreadId);

        [DllImport("kernel32", SetLastError = true, EntryPoint = "CancelSynchronousIo")]
        private static extern bool CancelSynchronousIoOnThread(IntPtr hThread);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool AllocConsole();

        [DllImport("kernel32")]
        private static extern IntPtr GetConsoleWindow();

        #endregion kernel32

        #region Wrappers

        /// <summary>
        /// Adds a separator and a string item with the given command id to the window's system
        /// menu; choosing it sends WM_SYSCOMMAND with wParam = id.
        /// </summary>
        public static void AppendSystemMenu(IntPtr hWnd, int id, string text)
        {
            IntPtr systemMenu = GetSystemMenu(hWnd, false);
            AppendMenu(systemMenu, MF_SEPARATOR, IntPtr.Zero, string.Empty);
            AppendMenu(systemMenu, MF_STRING, new IntPtr(id), text);
        }

        /// <summary>
        /// Tells a hosted (child) game window that it is active, as if its own top-level window
        /// had been activated.
        /// </summary>
        public static void ActivateWindow(IntPtr hWnd)
        {
            SendMessage(hWnd, WM_ACTIVATE, new IntPtr(WA_ACTIVE), IntPtr.Zero);
        }

        public static void DeactivateWindow(IntPtr hWnd)
        {
            SendMessage(hWnd, WM_ACTIVATE, new IntPtr(WA_INACTIVE), IntPtr.Zero);
        }

        /// <summary>
        /// Returns the first top-level window of the process with the given window class, or
        /// IntPtr.Zero when there is none.
        /// </summary>
        public static IntPtr GetWindowHandleOfProcess(int processId, string className)
        {
            IntPtr found = IntPtr.Zero;
            EnumWindows((hWnd, lParam) =>
            {
                uint windowProcessId;
                GetWindowThreadProcessId(hWnd, out windowProcessId);
                if (windowProcessId != (uint)processId)
                {
                    return 1;
                }

                var windowClass = new StringBuilder(256);
                GetClassName(hWnd, windowClass, windowClass.Capacity);
                if (windowClass.ToString() != className)
                {
                    return 1;
                }

                found = hWnd;
                return 0;
            }, IntPtr.Zero);
            return found;
        }

        /// <summary>
        /// Cancels the blocking I/O (e.g. a named pipe wait) of the thread with the given id.
        /// </summary>
        public static void CancelSynchronousIo(uint threadId)
        {
            IntPtr thread = OpenThread(THREAD_TERMINATE, false, threadId);
            if (thread == IntPtr.Zero)
            {
                return;
            }
            CancelSynchronousIoOnThread(thread);
            CloseHandle(thread);
        }

        /// <summary>
        /// Opens a console for the process the first time, and shows it again after HideConsole.
        /// The console is kept (only hidden) so Console's streams stay valid.
        /// </summary>
        public static void ShowConsole()
        {
            IntPtr console = GetConsoleWindow();
            if (console == IntPtr.Zero)
            {
                AllocConsole();
            }
            else
            {
                ShowWindow(console, (uint)SW.SHOW);
            }
        }

        public static void HideConsole()
        {
            ShowWindow(GetConsoleWindow(), (uint)SW.HIDE);
        }

        /// <summary>
        /// Hands a launch link to the copy that is already running: every top-level window gets
        /// one WM_ARCADESCHEME per character of the link, then one carrying 94. Only the client's
        /// main window acts on the message. The escaped form of the link is sent, so a '^' in it
        /// cannot end the sequence early.
        /// </summary>
        public static void BroadcastArcadeScheme(Uri scheme)
        {
            foreach (char c in scheme.AbsoluteUri)
            {
                PostMessage(HWND_BROADCAST, WM_ARCADESCHEME, new IntPtr(c), IntPtr.Zero);
            }
            PostMessage(HWND_BROADCAST, WM_ARCADESCHEME, new IntPtr(EndOfSequence), IntPtr.Zero);
        }

        #endregion Wrappers
    }
}
