using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;

namespace AlveVik
{
    /// <summary>
    /// Defines values that specify results of validating client binary.
    /// </summary>
    public enum VerificationResult
    {
        /// <summary>
        /// Verification succeeded.
        /// </summary>
        Success,

        /// <summary>
        /// Signature on binary is invalid.
        /// </summary>
        InvalidSignature,

        /// <summary>
        ///     Certificate on binary is invalid or expired, or failed
        ///     certificate validation.
        /// </summary>
        InvalidCertificate,

        /// <summary>
        /// Issuer on certificate of binary does not match expected value.
        /// </summary>
        InvalidSubject,
    }
}
