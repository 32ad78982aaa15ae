/*
 * One file a download fetches: where it comes from, where it goes on disk, and its expected size
 * (0 when not known beforehand, as for a game's manifest).
 */
using System;

namespace AlveVik.Network.FileDownloader
{
    /// <summary>
    /// A file to download: its remote address, its full local path, its file name and its size in
    /// bytes (0 when unknown).
    /// </summary>
    public interface ISetupFile
    {
        Uri Uri { get; }

        string Path { get; }

        string FileName { get; }

        long FileSize { get; }
    }
}
