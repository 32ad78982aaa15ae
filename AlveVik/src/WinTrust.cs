/*
 * Checks the Authenticode signature embedded in a file with WinVerifyTrust and the generic
 * verify-v2 policy: no UI, revocation checked across the whole chain, the file named by path.
 * The verify call is always followed by a close call that frees the state it kept.
 */
using System;
using System.Runtime.InteropServices;

namespace AlveVik
{
    internal static class WinTrust
    {
        // WINTRUST_ACTION_GENERIC_VERIFY_V2
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        // INVALID_HANDLE_VALUE as the window: no UI at all.
        private static readonly IntPtr NoWindow = new IntPtr(-1);

        // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT: the root certificate is not checked for revocation.
        private const uint RevocationCheckChainExcludeRoot = 0x00000080;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class WinTrustFileInfo : IDisposable
        {
            private readonly int cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo));
            private readonly IntPtr pcwszFilePath;
            private readonly IntPtr hFile = IntPtr.Zero;
            private readonly IntPtr pgKnownSubject = IntPtr.Zero;

            public WinTrustFileInfo(string filePath)
            {
                pcwszFilePath = Marshal.StringToCoTaskMemUni(filePath);
            }

            public void Dispose()
            {
                Marshal.FreeCoTaskMem(pcwszFilePath);
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private class WinTrustData
        {
            private readonly int cbStruct = Marshal.SizeOf(typeof(WinTrustData));
            private readonly IntPtr pPolicyCallbackData = IntPtr.Zero;
            private readonly IntPtr pSIPClientData = IntPtr.Zero;
            private readonly WinTrustDataUiChoice uiChoice = WinTrustDataUiChoice.None;
            private readonly WinTrustDataRevocationChecks revocationChecks = WinTrustDataRevocationChecks.WholeChain;
            private readonly WinTrustDataChoice unionChoice = WinTrustDataChoice.File;
            private readonly IntPtr pFile;
            public WinTrustDataStateAction StateAction = WinTrustDataStateAction.Verify;
            public IntPtr StateData = IntPtr.Zero;
            private readonly IntPtr pwszURLReference = IntPtr.Zero;
            private readonly uint provFlags = RevocationCheckChainExcludeRoot;
            private readonly WinTrustDataUiContext uiContext = WinTrustDataUiContext.Execute;

            public WinTrustData(IntPtr fileInfo)
            {
                pFile = fileInfo;
            }
        }

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID,
            [In, Out] WinTrustData pWVTData);

        /// <summary>
        /// True when the file carries an embedded signature that WinVerifyTrust trusts.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string filePath)
        {
            using (var fileInfo = new WinTrustFileInfo(filePath))
            {
                IntPtr pFileInfo = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(WinTrustFileInfo)));
                try
                {
                    Marshal.StructureToPtr(fileInfo, pFileInfo, false);
                    var data = new WinTrustData(pFileInfo);
                    int result = WinVerifyTrust(NoWindow, GenericVerifyV2, data);

                    data.StateAction = WinTrustDataStateAction.Close;
                    WinVerifyTrust(NoWindow, GenericVerifyV2, data);

                    return result == 0;
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pFileInfo);
                }
            }
        }
    }
}
