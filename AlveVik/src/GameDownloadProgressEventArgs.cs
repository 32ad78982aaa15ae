using System;

namespace AlveVik
{
    public class GameDownloadProgressEventArgs : EventArgs
    {
        public GameDownloadProgressEventArgs(string gameId, long bytesDownloaded, long totalBytesToDownload, string phase = null)
        {
            GameId = gameId;
            BytesDownloaded = bytesDownloaded;
            TotalBytesToDownload = totalBytesToDownload;
            Phase = phase;
        }

        public string GameId { get; }

        public long BytesDownloaded { get; }

        public long TotalBytesToDownload { get; }

        public string Phase { get; }
    }
}
