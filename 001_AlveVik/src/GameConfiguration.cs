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

        GameConfiguration(JObject obj)
        {
            ParseDependencies(obj.GetValue("dependencies"));
        }

        void ParseDependencies(JToken obj)
        {
            if (obj == null)
            {
                return;
            }

            foreach (var i in obj)
            {
                var t_type = (string)i["type"];
                var t_version = (string)i["version"];
                var t_folder = (string)i["folder"];
                var t_installer = (string)i["installer"];

                if (!string.IsNullOrEmpty(t_type) && !string.IsNullOrEmpty(t_folder) && !string.IsNullOrEmpty(t_installer))
                {
                    Dependencies.Add(new Dependency(
                        t_type,
                        string.IsNullOrEmpty(t_version) ? string.Empty : t_version,
                        t_folder,
                        t_installer
                        ));
                }
            }
        }

        public static GameConfiguration CreateFromJson(string root)
        {
            var env_file = Path.Combine(root, "Gameroom", "config.json");

            if (!File.Exists(env_file))
            {
                return new GameConfiguration();
            }

            JObject obj;

            try
            {
                obj = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(env_file));
            }
            catch (JsonReaderException)
            {
                return new GameConfiguration();
            }
            catch (IOException)
            {
                return new GameConfiguration();
            }

            return new GameConfiguration(obj);
        }

        public sealed class Dependency
        {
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
            public string CommandArgString { get { return string.Join(" ", CommandArgs); } }
            public string Command { get; }
            public string RelativePath { get; }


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
