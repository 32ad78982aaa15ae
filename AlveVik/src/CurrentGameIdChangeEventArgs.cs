/*
 * Carries one immutable game id as event data.
 */
using System;

namespace AlveVik
{
    public class CurrentGameIdChangeEventArgs : EventArgs
    {
        public string GameId { get; }

        public CurrentGameIdChangeEventArgs(string gameId)
        {
            GameId = gameId;
        }
    }
}
