/*
 * Requests a desktop game session by posting the app id to the create-session endpoint through its
 * upload base class. The response is reported through OnGameSessionCreated: callers subscribe
 * first, then call StartRequest, and the base class later calls UploadCompleted with the parsed
 * JSON.
 */
using System.Collections.Generic;

namespace AlveVik
{
    class GameSessionController : UploadStringAsyncController
    {
        public delegate void GameSessionCreated(GameSessionController sender, GameSession session);
        public event GameSessionCreated OnGameSessionCreated;

        private readonly string appId;

        public GameSessionController(string appId) 
            : base("/games/desktop/create_session/", AsyncControllerBase.ResponseType.Json)
        {
            this.appId = appId;
        }

        /// <summary>
        /// The event fires even when the response has no "session" key, passing null, so every
        /// subscriber must check for null.
        /// </summary>
        protected override void UploadCompleted(IDictionary<string, string> response)
        {
            GameSession session = null;
            if (response.TryGetValue("session", out string sessionId))
            {
                session = new GameSession(this.appId, sessionId);
            }
            OnGameSessionCreated?.Invoke(this, session);
        }

        public void StartRequest()
        {
            // The app id is concatenated into the form body as is, without URL encoding.
            var postData = "app_id=" + appId;
            base.StartRequest(postData);
        }
    }
}
