using System;
using System.Linq;

namespace WindowsInstaller
{
    /// <summary>
    /// MSI's settings for engine UI level.
    /// </summary>
    enum MsiInstallUiLevel : uint
    {
        /// <summary>
        /// Keep the UI level the same
        /// </summary>
        NoChange = 0,

        /// <summary>
        /// Let the installer choose the UI level
        /// </summary>
        Default = 1,


        /// <summary>
        /// No UI
        /// </summary>
        None = 2,

        /// <summary>
        /// Simple progress and error handling
        /// </summary>
        Basic = 3,

        /// <summary>
        /// Authored UI with wizard dialogs suppressed
        /// </summary>
        Reduced = 4,

        /// <summary>
        /// Full authored UI
        /// </summary>
        Full = 5,

        /// <summary>
        /// Show a completion dialog at the end of the install
        /// </summary>
        EndDialog = 1<<7,
    
        /// <summary>
        /// Progress bar only
        /// </summary>
        ProgressOnly = 1<<6,
    
        /// <summary>
        /// Hide the cancel button
        /// </summary>
        HideCancel = 1<<5,

        /// <summary>
        /// Use only the resource strings from the source
        /// </summary>
        SourceResOnly = 1<<8,
    }

    internal enum MsiInstallUILevel : uint
    {
        NoChange = 0
            ,
        Default = 1
            ,
        None = 2
            ,
        Basic = 3
            ,
        Reduced = 4
            ,
        Full = 5
            ,
        EndDialog = 0x0080
            ,
        ProgressOnly = 0x0040
            ,
        HideCancel = 0x0020
            ,
        SourceResOnly = 0x0100

    }
}
