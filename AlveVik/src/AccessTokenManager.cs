/*
 * Holds one arcade access token plus a pair of tokens for each game: a plain token and a token
 * with metadata. Setting the arcade token raises ArcadeAccessTokenSet, but only for non-empty
 * values, so clearing it is silent. Game entries are created lazily through a single helper, so
 * any add or get for a new game id leaves an entry behind until ClearGameAccessTokens.
 */
using System.Collections.Generic;

namespace AlveVik
{
    public class AccessTokenManager : SingletonBase<AccessTokenManager>
    {
        public delegate void AccessTokenChanged(AccessTokenManager manager, string accessToken);

        /// <summary>
        /// A mutable holder for one game; either property stays null if only the other one was
        /// added.
        /// </summary>
        public class GameAccessToken
        {
            public string AccessToken { get; set; }
            public string AccessTokenWithMetaData { get; set; }
        }

        private string arcadeAccessToken;
        private readonly IDictionary<string, GameAccessToken> gameAccessTokens;

        public AccessTokenManager()
        {
            gameAccessTokens = new Dictionary<string, GameAccessToken>();
        }

        public string ArcadeAccessToken
        {
            get => arcadeAccessToken;
            
            set
            {
                // The value is stored before the check, so null or empty still overwrites the
                // previous token; only the event is skipped.
                arcadeAccessToken = value;

                if (string.IsNullOrEmpty(arcadeAccessToken))
                {
                    return;
                }

                ArcadeAccessTokenSet?.Invoke(this, arcadeAccessToken);
            }
        }

        public bool IsArcadeAccessTokenRegistered => !string.IsNullOrEmpty(ArcadeAccessToken);
        
        public event AccessTokenChanged ArcadeAccessTokenSet;
        
        public void ClearGameAccessTokens()
        {
            gameAccessTokens.Clear();
        }
        
        public void AddGameAccessToken(string gameId, string accessToken)
        {
            GetGameAccessTokenValue(gameId).AccessToken = accessToken;
        }

        /// <summary>
        /// For an unknown id this creates an empty entry and returns null rather than throwing.
        /// </summary>
        public string GetGameAccessToken(string gameId)
        {
            return GetGameAccessTokenValue(gameId).AccessToken;
        }

        public void AddGameAccessTokenWithMetaData(string gameId, string accessTokenWithMetaData)
        {
            GetGameAccessTokenValue(gameId).AccessTokenWithMetaData = accessTokenWithMetaData;
        }

        public string GetGameAccessTokenWithMetaData(string gameId)
        {
            return GetGameAccessTokenValue(gameId).AccessTokenWithMetaData;
        }

        private GameAccessToken GetGameAccessTokenValue(string gameId)
        {
            // A null gameId throws ArgumentNullException from the dictionary lookup.
            if (!gameAccessTokens.TryGetValue(gameId, out var gameAccessToken))
            {
                gameAccessToken = new GameAccessToken();
                gameAccessTokens[gameId] = gameAccessToken;
            }

            return gameAccessToken;
        }
    }
}
