using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    internal delegate int MsiInstallUIHandler(IntPtr context,
        uint messageType,
        [MarshalAs(UnmanagedType.LPTStr)] string message);
}
