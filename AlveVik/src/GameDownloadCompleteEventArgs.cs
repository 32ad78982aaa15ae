using System;

namespace AlveVik
{
    public class GameDownloadCompleteEventArgs : EventArgs
    {
        public GameDownloadCompleteEventArgs(string gameId, string version, IGameLauncher gameLauncher)
        {
            GameId = gameId;
            Version = version;
            GameLauncher = gameLauncher;
        }

        public string GameId { get; }

        public string Version { get; }

        public IGameLauncher GameLauncher { get; }
    }
}
