/*
 * Wraps a captured bitmap with its timestamp and game identity. It can save the image as a PNG in
 * the screenshot directory under a name built from the sanitized game name and timestamp, or
 * return PNG bytes of a copy scaled to a given width.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace AlveVik
{
    public class ScreenShot
    {
        private readonly Bitmap image;
        public DateTime Timestamp { get; }
        public string GameId { get; }
        public string GameName { get; }

        public ScreenShot(DateTime timestamp, string gameId, string gameName, Bitmap imageData)
        {
            Timestamp = timestamp;
            GameId = gameId;
            GameName = gameName;
            image = imageData;
        }

        public void SaveLocally()
        {
            var path = BuildPath();
            // BuildPath returns null once every candidate name is taken, and then nothing is
            // saved.
            if(path != null)
                image.Save(path, ImageFormat.Png);
        }

        public Size ImageSize
        {
            get { return image.Size; }
        }

        public byte[] ImageData(int width)
        {
            // Height keeps the aspect ratio: a 1920x1080 image at width 960 gives aspect 1.777…
            // and height 540.
            var aspect = (float)image.Width / image.Height;
            var height = (int)(width / aspect);
            using (var resized = new Bitmap(image, width, height))
            using (var stream = new MemoryStream())
            {
                resized.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }

        private string SanitizeGameNameAsFilename()
        {
            var gameName = GameName;
            if (!string.IsNullOrEmpty(gameName))
            {
                var invalidFileCharacters = System.IO.Path.GetInvalidFileNameChars();
                // Drops every character the file system rejects in names; an empty or null name
                // falls back to "Screenshot".
                gameName = new string(gameName.Where(ch => !invalidFileCharacters.Contains(ch)).ToArray());
            }
            else
            {
                gameName = "Screenshot";
            }
            return gameName;
        }

        private string BuildPath()
        {
            var directory = FileHelper.ScreenshotDirectory;
            var sanitizedGameName = SanitizeGameNameAsFilename();
            // Year-month-day and 24-hour time to the second, so two shots in the same second
            // collide on the base name.
            var timestamp = Timestamp.ToString("yyyyMMdd HHmmss");
            var path = Path.Combine(directory, string.Format("{0} {1}.png", sanitizedGameName, timestamp));
            if (File.Exists(path))
            {
                // Tries suffixes 1 to 99 after the base name; path is cleared after each taken
                // candidate, so if all 99 exist the method returns null.
                for (int i = 1; i < 100; ++i)
                {
                    path = Path.Combine(directory, string.Format("{0} {1} {2}.png", sanitizedGameName, timestamp, i));
                    if (!File.Exists(path))
                    {
                        break;
                    }
                    path = null;
                }
            }

            return path;
        }
    }
}
