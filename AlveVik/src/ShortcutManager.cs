/*
 * Creates Start Menu and Desktop shortcuts that relaunch the executing program with a
 * custom-scheme URI naming a game. CreateShortcut first asks MakeIcon for an icon. MakeIcon
 * downloads the game picture, writes it as a temporary PNG in the icons folder and turns it into a
 * single-image ICO with the nested converter. A failed icon yields null, and the shortcuts are
 * then made without one. A late-bound COM shell object creates and saves each link through
 * RunCreateShortcutCommand, and finally blocks release both the shell and each link object.
 */
namespace AlveVik
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;

    internal class ShortcutManager
    {
        /// <summary>
        /// Folder beside the executable that holds the generated icons. It is created on any read
        /// where it does not yet exist, so callers can write into it directly.
        /// </summary>
        public static string ShortcutIconsDirectory
        {
            get
            {
                string directory = Path.Combine(FileHelper.ExecutableDirectory, "ShortcutIcons");
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                return directory;
            }
        }

        /// <summary>
        /// Does nothing for a game that is not defined. The Start Menu link is made before the
        /// Desktop one, and both share one try block. An exception on the first therefore skips the
        /// second and is only logged.
        /// </summary>
        public static void CreateShortcut(GameInformation game)
        {
            if (!game.IsDefined())
            {
                return;
            }

            LoggingManager.Instance.LogGameShortcutCreated(game.GameId);

            // Done before any COM work. A null result means no icon, which
            // RunCreateShortcutCommand handles.
            string iconPath = MakeIcon(game);

            Type tShell = null;
            object shell = null;
            try
            {
                // The shell object is looked up by CLSID and driven only through InvokeMember, so
                // its methods and properties are bound by name at run time.
                tShell = Type.GetTypeFromCLSID(new Guid("72C24DD5-D70A-438B-8A42-98424B88AFB8"));
                shell = Activator.CreateInstance(tShell);

                RunCreateShortcutCommand(game, iconPath, shell, tShell, Environment.GetFolderPath(Environment.SpecialFolder.StartMenu), "games_desktop_start_menu_shortcut");
                RunCreateShortcutCommand(game, iconPath, shell, tShell, Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "games_desktop_shortcut");
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.LogException(ex, true, false);
            }
            finally
            {
                // Covers the case where the type lookup or instance creation threw before shell
                // was assigned.
                if (shell != null)
                {
                    Marshal.FinalReleaseComObject(shell);
                }
            }
        }

        /// <summary>
        /// Builds and saves one .lnk file in the given folder. The link starts the executing
        /// assembly with a URI holding the game id and the source tag, so the two shortcuts differ
        /// only in folder and source value.
        /// </summary>
        private static void RunCreateShortcutCommand(GameInformation game, string iconPath, object shell, Type t, string path, string source)
        {
            string gameName = GetValidFileName(game.GameName);

            // The link path is the folder, a backslash, and the cleaned game name plus .lnk. The
            // returned COM object is only written to disk by the Save call below.
            object shortcut = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { path + @"\" + gameName + ".lnk" });
            try
            {
                t.InvokeMember("TargetPath", BindingFlags.SetProperty, null, shortcut, new object[] { Assembly.GetExecutingAssembly().Location });
                t.InvokeMember("Arguments", BindingFlags.SetProperty, null, shortcut, new object[] { string.Format("melvalix://gameid/{0}?fbsource={1}", game.GameId, source) });
                // Left unset when MakeIcon returned null.
                if (iconPath != null)
                {
                    t.InvokeMember("IconLocation", BindingFlags.SetProperty, null, shortcut, new object[] { iconPath });
                }

                t.InvokeMember("Save", BindingFlags.InvokeMethod, null, shortcut, null);
            }
            finally
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
        }

        /// <summary>
        /// Removes every character the platform forbids in file names, so "A: B?" becomes "A B". A
        /// name made only of such characters yields an empty string.
        /// </summary>
        private static string GetValidFileName(string s)
        {
            char[] invalidFileChars = Path.GetInvalidFileNameChars();

            return new string(s.Where(x => !invalidFileChars.Contains(x)).ToArray());
        }

        /// <summary>
        /// Returns the path of the written ICO file. If the download, write, conversion or delete
        /// throws, it logs the exception and returns null.
        /// </summary>
        private static string MakeIcon(GameInformation game)
        {
            string makeIconPath;
            try
            {
                using (WebRequest webRequest = new WebRequest(RequestBuilder.UserAgent))
                {
                    byte[] originalIcon = webRequest.DownloadDataWithRetries(game.GamePictureUrl);

                    string gameName = GetValidFileName(game.GameName);
                    // The PNG and the ICO share the cleaned game name and differ only by
                    // extension. The PNG is just the converter's input.
                    string originalIconPath = Path.Combine(ShortcutIconsDirectory, gameName + ".png");
                    using (FileStream iconFile = new FileStream(originalIconPath, FileMode.Create))
                    {
                        iconFile.Write(originalIcon, 0, originalIcon.Length);
                    }

                    string iconPath = Path.Combine(ShortcutIconsDirectory, gameName + ".ico");
                    // GamePictureSize sets both sides of the square icon image.
                    PngIconConverter.Convert(originalIconPath, iconPath, game.GamePictureSize);
                    // Reached only after a successful conversion. If conversion throws, the catch
                    // returns null and the PNG stays in the folder.
                    File.Delete(originalIconPath);

                    makeIconPath = iconPath;
                }
            }
            catch (Exception ex)
            {
                LoggingManager.Instance.LogException(ex, true, false);
                return null;
            }

            return makeIconPath;
        }

        #region Png Icon Converter

        /// <summary>
        /// Wraps a picture into an ICO container by rescaling it and writing a one-entry icon
        /// directory ahead of its PNG bytes.
        /// </summary>
        private class PngIconConverter
        {
            /// <summary>
            /// Loads any image GDI+ can read from inputStream, rescales it, re-encodes it as PNG
            /// and writes an ICO to outputStream. Whenever it returns, it returns true; failures
            /// surface as exceptions.
            /// </summary>
            private static bool Convert(Stream inputStream, Stream outputStream, int size, bool keepAspectRatio = false)
            {
                Bitmap tempBitmap = (Bitmap)Image.FromStream(inputStream);

                int newWidth, newHeight;
                if (keepAspectRatio)
                {
                    newWidth = size;
                    int ratio = tempBitmap.Height / tempBitmap.Width;
                    newHeight = ratio * size;
                }
                else
                {
                    // Default path: a square of size by size pixels, which stretches non-square
                    // pictures.
                    newWidth = newHeight = size;
                }

                // Scaling into a new bitmap and saving that bitmap gives PNG bytes whose
                // dimensions match those written into the directory entry.
                Bitmap bitmap = new Bitmap(tempBitmap, new Size(newWidth, newHeight));
                MemoryStream memoryStream = new MemoryStream();
                bitmap.Save(memoryStream, ImageFormat.Png);

                BinaryWriter binaryWriter = new BinaryWriter(outputStream);
                // Writing icon header
                binaryWriter.Write((byte)0);
                // With the byte written above, this forms the two-byte reserved field, which must
                // be zero.
                binaryWriter.Write((byte)0);
                // Image type 1 marks an icon file.
                binaryWriter.Write((short)1);
                // Number of images in the file.
                binaryWriter.Write((short)1);
                // Start of the 16-byte directory entry. Width and height are single bytes: a size
                // of 256 wraps to 0, which the ICO format reads as 256.
                binaryWriter.Write((byte)newWidth);
                binaryWriter.Write((byte)newHeight);
                // Colour count 0, meaning no palette, followed by a reserved zero byte.
                binaryWriter.Write((byte)0);
                binaryWriter.Write((byte)0);
                // Colour planes, then 32 bits per pixel.
                binaryWriter.Write((short)0);
                binaryWriter.Write((short)32);
                // Byte length of the embedded image data.
                binaryWriter.Write((int)memoryStream.Length);

                // This code for an icon with one image.. So the offset is 22..
                binaryWriter.Write(22);

                // The entry data is the PNG stream as it is, which the ICO format accepts in place
                // of a bitmap.
                binaryWriter.Write(memoryStream.ToArray());
                // Flushed rather than disposed, because disposing the writer would also close
                // outputStream, which the caller's using block owns.
                binaryWriter.Flush();

                memoryStream.Dispose();
                bitmap.Dispose();
                tempBitmap.Dispose();

                return true;
            }

            /// <summary>
            /// Opens the input for reading and creates or truncates the output, then hands both to
            /// the stream overload. Both files are closed even when conversion throws.
            /// </summary>
            public static void Convert(string inputImage, string outputIcon, int size, bool keepAspectRatio = false)
            {
                using (FileStream inputFile = new FileStream(inputImage, FileMode.Open))
                using (FileStream outputFile = new FileStream(outputIcon, FileMode.Create))
                {
                    Convert(inputFile, outputFile, size, keepAspectRatio);
                }
            }
        }

        #endregion
    }
}
