/*
 * An access token handle returned by OpenProcessToken, DuplicateTokenEx or CreateRestrictedToken;
 * closing it (or its finalizer) calls CloseHandle once.
 */
using Microsoft.Win32.SafeHandles;

namespace LowIntegrity
{
    internal sealed class SafeTokenHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        // Called by the interop marshaller for the out parameters.
        private SafeTokenHandle()
            : base(true)
        {
        }

        protected override bool ReleaseHandle()
        {
            return NativeMethod.CloseHandle(handle);
        }
    }
}
