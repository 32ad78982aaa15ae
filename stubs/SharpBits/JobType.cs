// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
namespace SharpBits.Base
{
    public enum JobType
    {
        Download
    }
}
