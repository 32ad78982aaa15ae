/*
 * Numbers every result a segmented download or install can report: 0 is Success and any other
 * value is a failure. Codes 1 to 48 run without gaps and 100 stands apart as the catch-all, so a
 * code read from the native side maps straight to a member by its value. Renumbering any member
 * would make the two sides disagree.
 */
namespace AlveVik.SegmentedDownload
{
    /// <summary>
    /// These error codes must be kept in sync with the HotSwap (HS) error codes in 
    /// bt/FacebookPackaging/segmentedinstall/errorcodes.h.
    /// NOTE: FacebookGame.Eventing.FailureCategory must be updated for new download error codes!
    /// </summary>
    public enum Error
    {
        /// <summary>
        /// Zero is also the enum's default, so an unset value reads as Success.
        /// </summary>
        Success = 0,
        GenericFailure = 1,
        MissingBaseDirectory = 2,
        ErrorCreatingTransaction = 3,
        ErrorCommittingTransaction = 4,
        ErrorRollingBackTransaction = 5,
        ErrorDeletingTempDirectory = 6,
        ErrorAcquiringPackage = 7,
        ErrorInvalidPackageSignature = 8,
        ErrorExtractingPackage = 9,
        ErrorInvalidManifest = 10,
        ErrorStartingHotSwap = 11,
        ErrorInvalidPackage = 12,
        ErrorInstallingPackageContents = 13,
        ErrorInstallingPackageManifest = 14,
        ErrorPackageDoesNotExist = 15,
        ErrorDeletingPackageContents = 16,
        ErrorDeletingPackageManifest = 17,
        ErrorInvalidCommand = 18,
        ErrorPrePatchValidation = 19,
        ErrorApplyingPatch = 20,
        ErrorPostPatchValidation = 21,
        ErrorInvalidPatchManifest = 22,
        ErrorMovingRedistributable = 23,
        ErrorMovingSignature = 24,
        ErrorInvalidRedistSignature = 25,
        ErrorBadSignatureFile = 26,
        ErrorComputingChecksum = 27,
        ErrorDecryptingSignature = 28,
        ErrorLockedRedistributable = 29,
        ErrorFindingRedistributable = 30,
        ErrorUwpPermission = 31,
        ErrorMigratingSoftware = 32,
        ErrorInvalidLibraryType = 33,
        ErrorLibraryNotFound = 34,
        ErrorMovingStagingFiles = 35,
        ErrorFindingExistingChunks = 36,
        ErrorAllocatingFiles = 37,
        ErrorRequestingSegments = 38,
        ErrorDeflatingSegment = 39,
        ErrorValidatingSegment = 40,
        ErrorWrtingSegment = 41,
        /// <summary>
        /// Cancellation comes back as one of these error values, so code that reports failures
        /// needs to tell it apart from real faults.
        /// </summary>
        ErrorCancelRequested = 42,
        ErrorIpcConnectionLost = 43,
        ErrorFixingStagingFiles = 44,
        ErrorInvalidPackageType = 45,
        ErrorInstallingStagingFiles = 46,
        ErrorInstallingStagingDirectory = 47,
        ErrorDuplicateFileName = 48,

        // Catch-all for anything unhandled inside the installer.
        ErrorUnhandledException = 100,
    }
}
