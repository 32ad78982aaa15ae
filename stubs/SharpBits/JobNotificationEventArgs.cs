// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
using System;

namespace SharpBits.Base
{
    /// <summary>Passed with every job event; the job itself is the sender.</summary>
    public class JobNotificationEventArgs : EventArgs
    {
    }
}
