using System;
using System.Runtime.InteropServices;

namespace AlveVik.SegmentedDownload
{
    /// <summary>
    /// Static class containing Native Methods
    /// </summary>
    public static class Native
    {
        /// <summary>
        /// Test call into the native library
        /// </summary>
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TestPassthrough(int value);

        /// <summary>
        /// Are we SSE4.2 or later?
        /// </summary>
        /// <returns>if we are SSE4.2 or later</returns>
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool IsSSE42OrLater();

        /// <summary>
        /// Initialize native class with a list of chunks
        /// </summary>
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void InitializeWithChunks([MarshalAs(UnmanagedType.I4)] int count, [MarshalAs(UnmanagedType.LPArray)]Chunk[] chunks);

        /// <summary>
        /// Scan an open file from the filesystem against a given list of chunks and determine where we have chunks and where we do not
        /// </summary>
        [DllImport("DaybreakNative.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I4)]
        public static extern int ChunksInFile([In] IntPtr fileHandle, [MarshalAs(UnmanagedType.U8)]UInt64 chunkSize, [In, Out, MarshalAs(UnmanagedType.LPArray)]ChunkLocation[] chunks, ProgressCallback callback, bool quickScan);

        /// <summary>
        /// Struct representing a file chunk
        /// </summary>
        public struct Chunk
        {
            /// <summary>
            /// The chunk's weak hash (adler-32)
            /// </summary>
            [MarshalAs(UnmanagedType.U8)]
            public UInt64 weakHash;

            /// <summary>
            /// The strong hash value for this chunk
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string strongHash;

            /// <summary>
            /// The byte size of this chunk
            /// </summary>
            [MarshalAs(UnmanagedType.U8)]
            public UInt64 size;
        }

        /// <summary>
        /// Struct representing information about a chunk's location in a file
        /// </summary>
        public struct ChunkLocation
        {
            /// <summary>
            /// Strong hash of this chunk
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string strongHash;

            /// <summary>
            /// The offset in the file (in bytes) that this chunk can be found at
            /// </summary>
            [MarshalAs(UnmanagedType.U8)]
            public UInt64 fileOffset;
        }

        /// <summary>
        /// Callback reporting the number of bytes processed so far
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate bool ProgressCallback([MarshalAs(UnmanagedType.U8)]UInt64 bytesProcessed);
    }
}
