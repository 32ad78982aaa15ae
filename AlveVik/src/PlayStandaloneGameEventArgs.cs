/*
 * Holds the details of a standalone game launch as read-only properties set once in the
 * constructor, turning the raw type string into a BundleType.
 */
using System;

namespace AlveVik
{
    public class PlayStandaloneGameEventArgs : EventArgs
    {
        public string GameId { get; }
        public string Version { get; }
        public string DownloadUrl { get; }
        public string PremiumProductId { get; }
        public BundleType DownloadType { get; }
        public bool UnityEngine { get; }
        public PlayStandaloneGameEventArgs(string gameId, string version, string downloadUrl, string premiumProductId, string type, bool unityEngine)
        {
            GameId = gameId;
            Version = version;
            DownloadUrl = downloadUrl;
            PremiumProductId = premiumProductId;
            // A null type means legacy; otherwise the lowercased text must name a BundleType
            // member, e.g. "LEGACY" becomes legacy, or Enum.Parse throws.
            DownloadType = type == null ? BundleType.legacy : (BundleType) Enum.Parse(typeof(BundleType), type.ToLower());
            UnityEngine = unityEngine;
        }
    }
}
