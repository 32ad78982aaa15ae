/*
 * Native layouts pairing a SID pointer with attribute flags, used as a token's mandatory integrity
 * label.
 */
using System;
using System.Security;

namespace LowIntegrity {
    internal struct SID_AND_ATTRIBUTES {
        public IntPtr Sid;
        public UInt32 Attributes;
    }

    internal struct TOKEN_MANDATORY_LABEL {
        public SID_AND_ATTRIBUTES Label;
    }
}
