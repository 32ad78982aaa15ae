/*
 * Loads an optional list of installer dependencies from a config.json file under the given root. A
 * missing file, an IO error or malformed JSON all yield an empty configuration. The constructors
 * are private, so CreateFromJson is the only entry point. Each valid entry becomes a Dependency,
 * whose installer string is split into an executable command and its arguments.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlveVik
{
    public sealed class GameConfiguration
    {
        public List<Dependency> Dependencies { get; } = new List<Dependency>();

        GameConfiguration()
        {
        }

        GameConfiguration(JObject config)
        {
            ParseDependencies(config.GetValue("dependencies"));
        }

        /// <summary>
        /// Casting a missing key yields null, so entries without type, folder or installer are
        /// skipped without error; a missing version becomes an empty string.
        /// </summary>
        void ParseDependencies(JToken dependencies)
        {
            if (dependencies == null)
            {
                return;
            }

            foreach (var dependency in dependencies)
            {
                var type = (string)dependency["type"];
                var version = (string)dependency["version"];
                var folder = (string)dependency["folder"];
                var installer = (string)dependency["installer"];

                if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(folder) && !string.IsNullOrEmpty(installer))
                {
                    Dependencies.Add(new Dependency(
                        type,
                        string.IsNullOrEmpty(version) ? string.Empty : version,
                        folder,
                        installer
                        ));
                }
            }
        }

        /// <summary>
        /// Only JsonReaderException and IOException are caught; anything else, including exceptions
        /// raised while building Dependency objects, reaches the caller.
        /// </summary>
        public static GameConfiguration CreateFromJson(string root)
        {
            var configFile = Path.Combine(root, "Gameroom", "config.json");

            if (!File.Exists(configFile))
            {
                return new GameConfiguration();
            }

            JObject config;

            try
            {
                config = JObject.Parse(File.ReadAllText(configFile));
            }
            catch (JsonReaderException)
            {
                return new GameConfiguration();
            }
            catch (IOException)
            {
                return new GameConfiguration();
            }

            return new GameConfiguration(config);
        }

        public sealed class Dependency
        {
            /// <summary>
            /// Example: installer "setup /quiet /norestart" gives Command "setup.exe", arguments
            /// ["/quiet", "/norestart"] and RelativePath folder\setup.exe. "run.BAT -x" keeps its
            /// name because the extension check is case-insensitive. Splitting on single spaces
            /// turns doubled spaces into empty arguments and breaks apart paths that contain
            /// spaces.
            /// </summary>
            public Dependency(string type, string version, string folder, string installer)
            {
                Type = type;
                Version = version;
                Folder = folder;
                Installer = installer;

                CommandArgs = new List<string>(Installer.Split(' '));

                if (!CommandArgs.Any())
                {
                    throw new Exception(string.Format("{0} configuration has an invalid 'installer' key", type));
                }

                Command = CommandArgs[0];

                var extension = Path.GetExtension(Command).ToLowerInvariant();
                if (String.IsNullOrEmpty(extension) || (extension != ".exe" && extension != ".bat" && extension != ".com"))
                {
                    Command = Command + ".exe";
                }

                CommandArgs.RemoveAt(0);

                RelativePath = Path.Combine(folder, Command);
            }

            public string Type { get; }
            public string Version { get; }
            public string Folder { get; }
            public string Installer { get; }
            public IList<string> CommandArgs { get; }
            /// <summary>
            /// Rebuilt on every read, joined with single spaces, so it reflects any later
            /// AddCommandArg calls.
            /// </summary>
            public string CommandArgString { get { return string.Join(" ", CommandArgs); } }
            public string Command { get; }
            public string RelativePath { get; }


            /// <summary>
            /// Appends only when an identical argument is not already present, and it changes the
            /// list that CommandArgString reads.
            /// </summary>
            public void AddCommandArg(string arg)
            {
                if (!CommandArgs.Contains(arg))
                {
                    CommandArgs.Add(arg);
                }
            }
        }
    }
}
