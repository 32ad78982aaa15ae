// Stands in for the Windows BITS service wrapper (SharpBits.Base); BITS itself is a Windows service.
using Newtonsoft.Json;

namespace SharpBits.Base
{
    /// <summary>One file of a job: where it comes from, where it goes, and how far it got.</summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BitsFile
    {
        [JsonProperty]
        public string RemoteName { get; private set; }

        [JsonProperty]
        public string LocalName { get; private set; }

        [JsonProperty]
        internal ulong BytesTransferred;

        [JsonProperty]
        internal ulong BytesTotal = ulong.MaxValue;

        [JsonProperty]
        internal bool Done;

        [JsonConstructor]
        private BitsFile()
        {
        }

        internal BitsFile(string remoteName, string localName)
        {
            RemoteName = remoteName;
            LocalName = localName;
        }
    }
}
