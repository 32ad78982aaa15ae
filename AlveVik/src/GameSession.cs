/*
 * Immutable pair of an app id and the session id returned by the server, created by
 * GameSessionController.
 */
namespace AlveVik
{
    public class GameSession
    {
        public string AppId { get; }
        public string SessionId { get; }

        public GameSession(string appId, string sessionId)
        {
            AppId = appId;
            SessionId = sessionId;
        }
    }
}
