using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Windows.Forms;

namespace AlveVik
{
    /// <summary>
    /// The program's folders and the file operations its callers use. Games live in "Games" beside
    /// the executable, screenshots in the user's pictures folder under the product name.
    /// </summary>
    public static class FileHelper
    {
        public static string ExecutableDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string GamesDirectory => Path.Combine(ExecutableDirectory, "Games");

        public static string LoadErrorPage => Path.Combine(ExecutableDirectory, "loaderror.html");

        /// <summary>
        /// Created when missing.
        /// </summary>
        public static string ScreenshotDirectory
        {
            get
            {
                string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures), Application.ProductName);
                Directory.CreateDirectory(directory);
                return directory;
            }
        }

        public static bool DirectoryExists(string path) => Directory.Exists(path);

        public static bool FileExists(string path) => File.Exists(path);

        /// <summary>
        /// Full paths of the subdirectories, or null when the directory does not exist.
        /// </summary>
        public static string[] GetChildDirectories(string path)
        {
            return Directory.Exists(path) ? Directory.GetDirectories(path) : null;
        }

        /// <summary>
        /// Full paths of the files, or null when the directory does not exist.
        /// </summary>
        public static string[] GetChildFiles(string path)
        {
            return Directory.Exists(path) ? Directory.GetFiles(path) : null;
        }

        /// <summary>
        /// Null when the file does not exist.
        /// </summary>
        public static string FileReadAllText(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        /// <summary>
        /// The extension with its dot, e.g. ".exe".
        /// </summary>
        public static string GetFileExtension(string path) => Path.GetExtension(path);

        public static string GetFileNameWithoutExtension(string path) => Path.GetFileNameWithoutExtension(path);

        public static string GetParentDirectory(string path) => Path.GetDirectoryName(path);

        /// <summary>
        /// The file's version resource, or null when it has none.
        /// </summary>
        public static Version GetFileVersion(string path)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return Version.TryParse(info.FileVersion, out Version version) ? version : null;
        }

        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static void DeleteDirectory(string path, bool recursive) => Directory.Delete(path, recursive);

        public static void DeleteFile(string path) => File.Delete(path);

        public static void CreateFile(string path) => File.Create(path).Dispose();

        public static void MoveFile(string source, string destination) => File.Move(source, destination);

        public static void MoveDirectory(string source, string destination) => Directory.Move(source, destination);

        public static void Unzip(string zipPath, string directory) => ZipFile.ExtractToDirectory(zipPath, directory);

        /// <summary>
        /// Kills every process running the named executable, e.g. "123.exe", and when wait is set
        /// waits for each to exit.
        /// </summary>
        public static void KillAllProcessesByName(string executableName, bool wait)
        {
            foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executableName)))
            {
                using (process)
                {
                    process.Kill();
                    if (wait)
                    {
                        process.WaitForExit();
                    }
                }
            }
        }
    }
}
