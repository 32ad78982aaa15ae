/*
 * Defines the option values passed to WinVerifyTrust when checking a file's signature: which UI
 * may show, whether revocation is checked across the chain, what kind of subject is supplied,
 * which state action to take, and the UI context. Their numeric values are what the native call
 * reads, so they must not be renumbered.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace AlveVik
{
    /// <summary>
    ///     Specifies the kind of UI WinVerifyTrust may display.
    /// </summary>
    internal enum WinTrustDataUiChoice : uint
    {
        /// <summary>
        ///     Display all UI.
        /// </summary>
        All = 1,

        /// <summary>
        ///     Do not display any UI.
        /// </summary>
        None = 2,

        /// <summary>
        ///     Do not display UI if the signature is invalid or untrusted.
        /// </summary>
        NoBad = 3,

        /// <summary>
        ///     Do not display UI if the signature is trusted.
        /// </summary>
        NoGood = 4
    }

    /// <summary>
    ///     Specifies if WinVerifyTrust should check for signature revocation.
    /// </summary>
    internal enum WinTrustDataRevocationChecks : uint
    {
        /// <summary>
        ///     Do not check for revocation.
        /// </summary>
        None = 0,

        /// <summary>
        ///     Check for revocation across the entire chain.
        /// </summary>
        WholeChain = 1
    }

    /// <summary>
    ///     Specifies what information was provided to the WinVerifyTrust function.
    /// </summary>
    internal enum WinTrustDataChoice : uint
    {
        /// <summary>
        /// Choice 1 means the trust data names a file; the other values name a catalog, blob,
        /// signer or certificate instead, matching the native choice field's numbering.
        /// </summary>
        File = 1U,
        Catalog = 2U,
        Blob = 3U,
        Signer = 4U,
        Certificate = 5U
    }
    
    /// <summary>
    ///     Specifies the signature and its state in the WinVerifyTrust trust state structure.
    /// </summary>
    internal enum WinTrustDataStateAction : uint
    {
        /// <summary>
        ///     Ignore the state data.
        /// </summary>
        Ignore = 0,

        /// <summary>
        ///     Verify the signature, and create a full policy data structure, to be used by the subject system's specific system
        ///     and profile trust providers.
        /// </summary>
        Verify = 1,

        /// <summary>
        ///     Discard the cookie, and close any open handles.
        /// </summary>
        Close = 2,

        /// <summary>
        ///     Cache the signature.
        /// </summary>
        AutoCache = 3,

        /// <summary>
        ///     Flush the cached signature.
        /// </summary>
        AutoCacheFlush = 4
    }

    /// <summary>
    ///     Specifies the UI context for WinVerifyTrust.
    /// </summary>
    internal enum WinTrustDataUiContext : uint
    {
        /// <summary>
        ///     WinVerifyTrust is being used for a file that is to be run.
        /// </summary>
        Execute = 0,

        /// <summary>
        ///     WinVerifyTrust is being used for a file that is to be installed.
        /// </summary>
        Install = 1
    }
}
