// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
using System;

namespace SharpBits.Base
{
    /// <summary>Which of the job's events are raised.</summary>
    [Flags]
    public enum NotificationFlags
    {
        JobTransferred = 1,
        JobError = 2,
        JobModification = 8
    }
}
