/*
 * Immutable event data for a game launch request: game id, version, download URL, premium product
 * id, and the GameEngineManager to use, all set by the constructor.
 */
using System;

namespace AlveVik
{
  class GameLaunchEventArgs : EventArgs
  {
    public readonly string GameId;
    public readonly string VersionNumber;
    public readonly string DownloadUrl;
    public readonly string PremiumProductId;
    public readonly GameEngineManager EngineManager;

    public GameLaunchEventArgs(string gameId, string versionNumber, string downloadUrl, string premiumProductId, GameEngineManager engineManager)
    {
      GameId = gameId;
      VersionNumber = versionNumber;
      DownloadUrl = downloadUrl;
      PremiumProductId = premiumProductId;
      EngineManager = engineManager;
    }
  }
}
