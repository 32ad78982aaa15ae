using System;
using System.Runtime.InteropServices;

namespace WindowsInstaller
{
    /// <summary>
    /// A managed callback for the Windows Installer external UI handler.
    /// </summary>
    delegate int MsiInstallUiHandler(IntPtr context, uint messageType, [MarshalAs(UnmanagedType.LPTStr)]string message);

    internal delegate int MsiInstallUIHandler(IntPtr context,
        uint messageType,
        [MarshalAs(UnmanagedType.LPTStr)] string message);
}
