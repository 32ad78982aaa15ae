/*
 * Starts a command line as a new process in a user sandbox: the process runs as the same user,
 * but with a restricted copy of the current process token, which has every privilege except
 * SeChangeNotifyPrivilege removed and is a limited (LUA) token even when the user is an
 * administrator. Its integrity level stays the caller's, so unlike LowIntegrityHelper the game can
 * use the client's ordinary named pipe. Every failing call throws Win32Exception; the tokens and
 * the raw process and thread handles are closed either way.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LowIntegrity
{
    class UserSandboxHelper
    {
        // CreateRestrictedToken flags.
        private const uint DisableMaxPrivilege = 0x1;
        private const uint LuaToken = 0x4;

        // Stops a console child from opening its own console window.
        private const uint CreateNoWindow = 0x08000000;

        static public Process CreateUserSandboxProcess(string commandLine)
        {
            SafeTokenHandle hToken = null;
            SafeTokenHandle hSandboxToken = null;

            Startupinfo si = new Startupinfo();
            ProcessInformation pi = new ProcessInformation();
            Process process;

            try
            {
                // The restricted copy keeps these rights; CreateProcessAsUser needs AssignPrimary.
                if (!NativeMethod.OpenProcessToken(Process.GetCurrentProcess().Handle, (uint)TokenAccessLevels.AssignPrimary | (uint)TokenAccessLevels.Duplicate | (uint)TokenAccessLevels.Query, out hToken))
                {
                    throw new Win32Exception();
                }

                if (!NativeMethod.CreateRestrictedToken(hToken, DisableMaxPrivilege | LuaToken, 0, IntPtr.Zero, 0, IntPtr.Zero, 0, IntPtr.Zero, out hSandboxToken))
                {
                    throw new Win32Exception();
                }

                si.cb = Marshal.SizeOf(si);
                if (!NativeMethod.CreateProcessAsUser(hSandboxToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateNoWindow, IntPtr.Zero, null, ref si, out pi))
                {
                    throw new Win32Exception();
                }

                // Looked up while its handle is still open, so the process (and its id) is still there.
                process = Process.GetProcessById(pi.dwProcessId);
            }
            finally
            {
                hToken?.Close();
                hSandboxToken?.Close();

                // The process has been looked up by id above.
                if (pi.hProcess != IntPtr.Zero)
                {
                    NativeMethod.CloseHandle(pi.hProcess);
                }

                if (pi.hThread != IntPtr.Zero)
                {
                    NativeMethod.CloseHandle(pi.hThread);
                }
            }

            return process;
        }
    }
}
