/*
 * Holds one game's id, name, picture url, picture size and image, where the image starts null.
 * ToString returns the name, so lists of these objects show game names.
 */
using System.Drawing;

namespace AlveVik
{
    public class GameInformation
    {
        public string GameId { get; set; }
        public string GameName { get; set; }
        public string GamePictureUrl { get; set; }
        public int GamePictureSize { get; set; }
        public Image GameImage { get; set; }

        public GameInformation(string gameId, string gameName, string gamePictureUrl, int gamePictureSize)
        {
            GameId = gameId;
            GameName = gameName;
            GamePictureUrl = gamePictureUrl;
            GamePictureSize = gamePictureSize;
            GameImage = null;
        }

        /// <summary>
        /// GamePictureSize and GameImage are not checked, so a game with no loaded image still
        /// counts as defined.
        /// </summary>
        public bool IsDefined()
        {
            // Game Id, Game Name, and Game Picture Url are considered required.
            return GameId != null && GameName != null && GamePictureUrl != null;
        }

        public override string ToString()
        {
            return GameName;
        }
    }
}
