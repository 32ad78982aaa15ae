/*
 * Starts a command line as a new process running at low integrity. CreateLowIntegrityProcess opens
 * the current process token, duplicates it as a primary token, writes a low mandatory label into
 * the copy and launches the command with that copy through CreateProcessAsUser. Every failing call
 * throws Win32Exception, and the finally block frees each token, SID, buffer and handle either
 * way.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace LowIntegrity
{
    class LowIntegrityHelper
    {
        static public Process CreateLowIntegrityProcess(string commandLine)
        {
            SafeTokenHandle hToken = null;
            SafeTokenHandle hLowIntegToken = null;

            IntPtr pIntegritySid = IntPtr.Zero;

            int tokenIntegritySize = 0;
            IntPtr pTokenIntegrityInformation = IntPtr.Zero;

            Startupinfo si = new Startupinfo();
            ProcessInformation pi = new ProcessInformation();
            Process process;

            try 
            {
                // DuplicateTokenEx is later called with desired access 0, so the copy gets these
                // same rights; SetTokenInformation needs AdjustDefault and CreateProcessAsUser
                // needs AssignPrimary on it.
                if (!NativeMethod.OpenProcessToken(Process.GetCurrentProcess().Handle, (uint)TokenAccessLevels.AssignPrimary | (uint)TokenAccessLevels.Duplicate | (uint)TokenAccessLevels.Query | (uint)TokenAccessLevels.AdjustDefault, out hToken))
                {
                    throw new Win32Exception();
                }

                if (!NativeMethod.DuplicateTokenEx(hToken, 0, IntPtr.Zero, SecurityImpersonationLevel.SecurityImpersonation, TOKEN_TYPE.TokenPrimary, out hLowIntegToken))
                {
                    throw new Win32Exception();
                }

                // One subauthority of 0x1000 under the mandatory label authority forms the low
                // integrity level SID; FreeSid in the finally block releases it.
                if (!NativeMethod.AllocateAndInitializeSid(ref NativeMethod.SecurityMandatoryLabelAuthority, 1, 0x1000, 0, 0, 0, 0, 0, 0, 0, out pIntegritySid))
                {
                    throw new Win32Exception();
                }

                TokenMandatoryLabel tokenIntegrityLevel = new TokenMandatoryLabel();
                // 0x20 marks this SID-and-attributes entry as an integrity label.
                tokenIntegrityLevel.Label.Attributes = 0x20;
                tokenIntegrityLevel.Label.Sid = pIntegritySid;

                tokenIntegritySize = Marshal.SizeOf(tokenIntegrityLevel);
                pTokenIntegrityInformation = Marshal.AllocHGlobal(tokenIntegritySize);
                Marshal.StructureToPtr(tokenIntegrityLevel, pTokenIntegrityInformation, false);

                // The struct holds only a pointer to the SID, so the SID must stay allocated until
                // this call returns; the length passed is the struct size plus the SID's own
                // length.
                if (!NativeMethod.SetTokenInformation(hLowIntegToken, TokenInformationClass.TokenIntegrityLevel, pTokenIntegrityInformation, tokenIntegritySize + NativeMethod.GetLengthSid(pIntegritySid)))
                {
                    throw new Win32Exception();
                }

                si.cb = Marshal.SizeOf(si);
                // Handles are not inherited, 0x08000000 stops a console child from opening its own
                // window, and a null application name makes Windows take the program from
                // commandLine.
                if (!NativeMethod.CreateProcessAsUser(hLowIntegToken, null, commandLine, IntPtr.Zero, IntPtr.Zero, false, 0x08000000u, IntPtr.Zero, null, ref si, out pi))
                {
                    throw new Win32Exception();
                }

                // Looked up while its handle is still open, so the process (and its id) is still there.
                process = Process.GetProcessById(pi.dwProcessId);
            } 
            finally 
            {
                if (null != hToken)
                {
                    hToken.Close();
                    hToken = null;
                }

                if (null != hLowIntegToken)
                {
                    hLowIntegToken.Close();
                    hLowIntegToken = null;
                }

                if (pIntegritySid != IntPtr.Zero) {
                    NativeMethod.FreeSid(pIntegritySid);
                    pIntegritySid = IntPtr.Zero;
                }

                if (pTokenIntegrityInformation != IntPtr.Zero) {
                    Marshal.FreeHGlobal(pTokenIntegrityInformation);
                    pTokenIntegrityInformation = IntPtr.Zero;
                    tokenIntegritySize = 0;
                }

                // The new process has been looked up by id above, so the raw process and thread
                // handles are not needed and are closed here.
                if (pi.hProcess != IntPtr.Zero) {
                    NativeMethod.CloseHandle(pi.hProcess);
                    pi.hProcess = IntPtr.Zero;
                }

                if (pi.hThread != IntPtr.Zero) {
                    NativeMethod.CloseHandle(pi.hThread);
                    pi.hThread = IntPtr.Zero;
                }
            }

            return process;
        }
    }

    /// <summary>
    /// Member order gives values 0 to 3, which DuplicateTokenEx reads as the native impersonation
    /// level.
    /// </summary>
    internal enum SecurityImpersonationLevel
    {
        SecurityAnonymous,
        SecurityIdentification,
        SecurityImpersonation,
        SecurityDelegation
    }

    internal enum TOKEN_TYPE
    {
        TokenPrimary = 1,
        TokenImpersonation
    }

    /// <summary>
    /// dwProcessId is the only field read, to find the new process before its handle is closed.
    /// </summary>
    internal struct ProcessInformation
    {
        public IntPtr hProcess;
        public IntPtr hThread;
        public int dwProcessId;
        public int dwThreadId;
    }

    internal struct SidAndAttributes
    {
        public IntPtr Sid;
        public uint Attributes;
    }

    internal struct TokenMandatoryLabel
    {
        public SidAndAttributes Label;
    }
}
