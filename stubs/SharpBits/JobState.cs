// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
namespace SharpBits.Base
{
    /// <summary>The states a job goes through, from creation (Suspended) to Acknowledged or Cancelled.</summary>
    public enum JobState
    {
        Queued,
        Connecting,
        Transferring,
        Suspended,
        Error,
        Transferred,
        Acknowledged,
        Cancelled
    }
}
