/*
 * The advapi32/kernel32 functions that start a process with a changed copy of the caller's token:
 * open and duplicate the token, build a SID, write it into the copy, and create the process as
 * that token. LowIntegrityHelper writes a low mandatory label into the copy; UserSandboxHelper
 * strips the copy's privileges instead.
 */
using System;
using System.Runtime.InteropServices;

namespace LowIntegrity
{
    internal static class NativeMethod
    {
        /// <summary>
        /// SECURITY_MANDATORY_LABEL_AUTHORITY {0,0,0,0,0,16}: the authority of the integrity level
        /// SIDs. A field, not a constant, because AllocateAndInitializeSid takes it by reference.
        /// </summary>
        public static SidIdentifierAuthority SecurityMandatoryLabelAuthority =
            new SidIdentifierAuthority(new byte[] { 0, 0, 0, 0, 0, 16 });

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool OpenProcessToken(IntPtr hProcess, uint desiredAccess, out SafeTokenHandle hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DuplicateTokenEx(SafeTokenHandle hExistingToken, uint desiredAccess,
            IntPtr pTokenAttributes, SecurityImpersonationLevel impersonationLevel, TOKEN_TYPE tokenType,
            out SafeTokenHandle hNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CreateRestrictedToken(SafeTokenHandle hExistingToken, uint flags,
            uint disableSidCount, IntPtr sidsToDisable, uint deletePrivilegeCount, IntPtr privilegesToDelete,
            uint restrictedSidCount, IntPtr sidsToRestrict, out SafeTokenHandle hNewToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool AllocateAndInitializeSid(ref SidIdentifierAuthority pIdentifierAuthority,
            byte nSubAuthorityCount, int dwSubAuthority0, int dwSubAuthority1, int dwSubAuthority2,
            int dwSubAuthority3, int dwSubAuthority4, int dwSubAuthority5, int dwSubAuthority6,
            int dwSubAuthority7, out IntPtr pSid);

        [DllImport("advapi32.dll")]
        public static extern IntPtr FreeSid(IntPtr pSid);

        [DllImport("advapi32.dll")]
        public static extern int GetLengthSid(IntPtr pSid);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetTokenInformation(SafeTokenHandle hToken, TokenInformationClass tokenInfoClass,
            IntPtr pTokenInfo, int tokenInfoLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CreateProcessAsUser(SafeTokenHandle hToken, string applicationName,
            string commandLine, IntPtr pProcessAttributes, IntPtr pThreadAttributes,
            [MarshalAs(UnmanagedType.Bool)] bool bInheritHandles, uint dwCreationFlags, IntPtr lpEnvironment,
            string lpCurrentDirectory, ref Startupinfo lpStartupInfo, out ProcessInformation lpProcessInformation);

        // "kernel32" without .dll: Windows loads kernel32.dll, Mono the stand-in libkernel32.so rather
        // than its own mapping of kernel32.dll.
        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr handle);
    }

    /// <summary>
    /// SID_IDENTIFIER_AUTHORITY: six bytes, most significant first.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct SidIdentifierAuthority
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] Value;

        public SidIdentifierAuthority(byte[] value)
        {
            Value = value;
        }
    }

    /// <summary>
    /// TOKEN_INFORMATION_CLASS values passed to SetTokenInformation.
    /// </summary>
    internal enum TokenInformationClass
    {
        TokenIntegrityLevel = 25
    }

    /// <summary>
    /// STARTUPINFOW. Only cb is set; the zeroed rest lets the new process take the defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Startupinfo
    {
        public int cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public int dwX;
        public int dwY;
        public int dwXSize;
        public int dwYSize;
        public int dwXCountChars;
        public int dwYCountChars;
        public int dwFillAttribute;
        public int dwFlags;
        public short wShowWindow;
        public short cbReserved2;
        public IntPtr lpReserved2;
        public IntPtr hStdInput;
        public IntPtr hStdOutput;
        public IntPtr hStdError;
    }
}
