// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
namespace SharpBits.Base
{
    /// <summary>Kept with the job; every job here transfers as soon as it is resumed.</summary>
    public enum JobPriority
    {
        ForeGround,
        Normal
    }
}
