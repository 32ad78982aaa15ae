namespace AlveVik
{
    internal static class ByteArrayExtensions
    {
        /// <summary>
        /// True when the bytes of value appear, in order and together, somewhere in data.
        /// </summary>
        public static bool HasSubstring(this byte[] data, byte[] value)
        {
            for (int start = 0; start + value.Length <= data.Length; start++)
            {
                int i = 0;
                while (i < value.Length && data[start + i] == value[i])
                {
                    i++;
                }
                if (i == value.Length)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
