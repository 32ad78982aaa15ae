/*
 * Holds process-wide state for the game being shown: request ids, its name and its id. Changing
 * the id raises OnCurrentGameIdChange with the new id, but only when the id really differs.
 */
using System;
using System.Collections.Generic;

namespace AlveVik
{
	public class GameEnvironment
	{
		public const string AppRequestIDsUrlField = "request_ids";
		public static List<string> AppRequestIds;
		public static string CurrentGameName;

		private static string currentGameId;
		public static string CurrentGameId
		{
			get
			{
				return currentGameId;
			}
			set
			{
				// A change between null and a value counts as a change. Between two non-null ids,
				// Equals decides, so setting "123" twice fires once.
				bool idChanged = (value == null) ^ (currentGameId == null);
				if (value != null && currentGameId != null)
				{
					idChanged = !currentGameId.Equals(value);
				}

				if (idChanged)
				{
					currentGameId = value;
					if (OnCurrentGameIdChange != null)
					{
						OnCurrentGameIdChange(null, new CurrentGameIdChangeEventArgs(currentGameId));
					}
				}
			}
		}

		public static EventHandler<CurrentGameIdChangeEventArgs> OnCurrentGameIdChange;

		public static bool GameIsCurrentGame(string gameId)
		{
			return !String.IsNullOrEmpty(gameId) && CurrentGameId == gameId;
		}

		/// <summary>
		/// An id of "0" counts as not being in a game.
		/// </summary>
		public static bool InGame => !string.IsNullOrEmpty(CurrentGameId) && CurrentGameId != "0";
	}
}
