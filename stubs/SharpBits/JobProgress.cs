// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
namespace SharpBits.Base
{
    /// <summary>
    /// Bytes of all the job's files. BytesTotal is ulong.MaxValue while a file's size is not known yet,
    /// as the service reports it.
    /// </summary>
    public class JobProgress
    {
        public ulong BytesTransferred { get; }
        public ulong BytesTotal { get; }

        internal JobProgress(ulong bytesTransferred, ulong bytesTotal)
        {
            BytesTransferred = bytesTransferred;
            BytesTotal = bytesTotal;
        }
    }
}
