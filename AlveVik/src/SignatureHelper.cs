/*
 * Checks a file's embedded signature, then its signing certificate's chain, then that
 * certificate's subject against one fixed string. It returns the result for the first failing
 * step, or Success.
 */
namespace AlveVik
{
    using System.Security.Cryptography.X509Certificates;

    public class SignatureHelper
    {
        private const string FacebookSubject = "CN=\"Facebook, Inc.\", O=\"Facebook, Inc.\", L=Menlo Park, S=CA, C=US";

        public static VerificationResult VerifyFacebookSignature(string filePath)
        {
            if (!WinTrust.VerifyEmbeddedSignature(filePath))
            {
                return VerificationResult.InvalidSignature;
            }

            // Loads the signer certificate from the signed file. Subject is compared by exact
            // string equality below, so any change in order or spacing fails.
            X509Certificate2 cert = new X509Certificate2(filePath);
            if (!cert.Verify())
            {
                return VerificationResult.InvalidCertificate;
            }

            if (cert.Subject != FacebookSubject)
            {
                return VerificationResult.InvalidSubject;
            }

            return VerificationResult.Success;
        }
    }
}
