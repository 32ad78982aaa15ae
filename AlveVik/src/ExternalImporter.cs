using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using CefSharp.WinForms;
using Microsoft.Win32;

namespace AlveVik
{
    public class ExternalApp
    {
        public string Appid;
        public string Name;
        public string Path;
        public string Os;
        public string Version;
        public string ReleaseDate;
    }

    public class ExternalImporter
    {
        private static readonly List<ExternalApp> allApps = new List<ExternalApp>();

        private static ExternalApp currentlyRunningApp = null;

        private static readonly Dictionary<string, string> webCache = new Dictionary<string, string>();

        public static void UpdateCurrentlyPlaying()
        {
            ExternalApp runningApp = null;

            using (var searcher = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_Process WHERE ExecutablePath IS NOT NULL"))
            {
                foreach (var obj in searcher.Get())
                {
                    try
                    {
                        var path = (string)obj["ExecutablePath"];
                        foreach (var app in allApps)
                        {
                            if (String.Equals(app.Path, path, StringComparison.InvariantCultureIgnoreCase))
                            {
                                runningApp = app;
                                break;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // invalid/protected object
                    }
                }
            }
            if (runningApp != currentlyRunningApp)
            {
                currentlyRunningApp = runningApp;
                var str = RequestHelper.SerializeParameters(new Dictionary<string, string> {
                    { "name", runningApp == null ? "" : runningApp.Name },
                    { "external_src", "steam" },
                    { "external_id", runningApp == null ? "0" : runningApp.Appid },
                });

                var url = new UriBuilder(RequestHelper.RunningGameUpdateUrl).ToString();
                using (var web = new CefWebRequest(RequestBuilder.UserAgent, url).WithDTSGToken(RequestBuilder.CSRFToken))
                {
                    try
                    {
                        web.UploadString(url, str);
                    }
                    catch (Exception exception)
                    {
                        SingletonBase<LoggingManager>.Instance.LogException(exception, true, false);
                    }
                }
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(5000);
                UpdateCurrentlyPlaying();
            });
        }

        public static void ImportSteam()
        {
            if (SingletonBase<AccessTokenManager>.Instance.ArcadeAccessToken == null)
            {
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    Thread.Sleep(1000);
                    ImportSteam();
                });
                return;
            }

            var path = ((string)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Valve\\Steam", "SteamPath", "")).Replace('/', '\\');
            // get personas
            var activeUser = (int)Registry.GetValue("HKEY_CURRENT_USER\\SOFTWARE\\Valve\\Steam\\ActiveProcess", "ActiveUser", -1);
            if (activeUser > -1)
            {
                var fullUserId = 76561193665298432UL + (ulong)activeUser;
                var name = GetPersonaNameFromProfilePage(GetProfilePage(fullUserId));
                if (name != null && name.Length > 3)
                {
                    CreateGamePersona(fullUserId, name);
                }
            }

            // parsing appinfo
            VdfReadFile(path);

            // writing app info
            foreach (var app in allApps)
            {
                GameAppInfoUpdate(app);
            }

            ThreadPool.QueueUserWorkItem(_ =>
            {
                Thread.Sleep(1000);
                UpdateCurrentlyPlaying();
            });
        }

        public static void CreateGamePersona(ulong fullUserId, string name)
        {
            var str = RequestHelper.SerializeParameters(new Dictionary<string, string> {
                { "name", name },
                { "external_src", "steam" },
                { "external_id", fullUserId.ToString() },
            });

            var url = new UriBuilder(RequestHelper.PersonaUpdateUrl).ToString();
            using (var web = new CefWebRequest(RequestBuilder.UserAgent, url).WithDTSGToken(RequestBuilder.CSRFToken))
            {
                try
                {
                    web.UploadString(url, str);
                }
                catch (Exception exception)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(exception, true, false);
                }
            }
        }

        private static string DoCachedWebRequest(string url)
        {
            if (webCache.ContainsKey(url))
            {
                return webCache[url];
            }

            var web = new WebRequest("");
            var result = web.DownloadStringWithRetries(url);
            webCache[url] = result;
            return result;
        }
        
        private static string GetPersonaNameFromProfilePage(string page)
        {
            // parse some json object
            const string personaname = "\"personaname\":\"";

            var personaIndex = page.IndexOf(personaname, StringComparison.Ordinal);
            if (personaIndex > 0)
            {
                var index = page.IndexOf("\"", personaIndex + personaname.Length, StringComparison.Ordinal);
                return page.Substring(personaIndex + personaname.Length, index - personaIndex - personaname.Length);
            }
            return null;
        }

        private static string GetCustomProfilePage(string profile)
        {
            return DoCachedWebRequest("http://steamcommunity.com/id/" + profile);
        }
        
        private static string GetFriendsPage(ulong id)
        {
            return DoCachedWebRequest("http://steamcommunity.com/profiles/" + id + "/friends/");
        }
        
        private static string GetProfilePage(ulong id)
        {
            return DoCachedWebRequest("http://steamcommunity.com/profiles/" + id + "/");
        }

        public static void GameAppInfoUpdate(ExternalApp app)
        {
            var str = RequestHelper.SerializeParameters(new Dictionary<string, string> {
                { "name", app.Name },
                { "external_src", "steam" },
                { "external_id", app.Appid },
                { "os", "win64" },
                { "release_date", 0.ToString() },
                { "version", "0" },
            });

            var url = new UriBuilder(RequestHelper.GameUpdateGameInfoUrl).ToString();
            using (var web = new CefWebRequest(RequestBuilder.UserAgent, url).WithDTSGToken(RequestBuilder.CSRFToken))
            {
                try
                {
                    web.UploadString(url, str);
                }
                catch (Exception exception)
                {
                    SingletonBase<LoggingManager>.Instance.LogException(exception, true, false);
                }
            }
        }
        
        public static string VdfReadString(BinaryReader reader)
        {
            var str = "";
            while (reader.BaseStream.Position < reader.BaseStream.Length)
            {
                var c = reader.ReadByte();
                if (c == 0)
                {
                    return str;
                }
                str += (char)c;
            }
            return null;
        }

        public static Dictionary<string, object> VdfReadNodes(BinaryReader reader)
        {
            var dict = new Dictionary<string, object>();
            while (true)
            {
                var code = reader.ReadByte();
                if (code == 0x08)
                {
                    break;
                }
                var key = VdfReadString(reader);
                switch (code)
                {
                    case 0:
                        var nodes = VdfReadNodes(reader);
                        if (!dict.ContainsKey(key))
                        {
                            dict.Add(key, nodes);
                        }

                        break;
                    case 1:
                        var str = VdfReadString(reader);
                        if (!dict.ContainsKey(key))
                        {
                            dict.Add(key, str);
                        }

                        break;
                    case 2:
                        var val = reader.ReadUInt32();
                        if (!dict.ContainsKey(key))
                        {
                            dict.Add(key, val);
                        }

                        break;
                }
            }
            return dict;
        }

        private static uint GetOneIntValue(Dictionary<string, object> node, string path)
        {
            var v = GetOneNode(node, path);
            if (v is uint)
            {
                return (uint) v;
            }
            return 0;
        }
        
        private static string GetOneStringValue(Dictionary<string, object> node, string path)
        {
            return GetOneNode(node, path) as string;
        }
        
        private static object GetOneNode(Dictionary<string, object> node, string path)
        {
            var nodes = path.Split('/');
            foreach (var n in nodes)
            {
                if (!node.ContainsKey(n))
                {
                    return null;
                }
                var o = node[n];
                if (o is Dictionary<string, object>)
                {
                    node = (Dictionary<string, object>) o;
                }
                else
                {
                    return o;
                }
            }
            return node;
        }

        public static void ReadOneAppInfo(string path, Dictionary<string, object> values)
        {
            var app = new ExternalApp{
                Appid = GetOneIntValue(values, "appid").ToString(),
                Name = GetOneStringValue(values, "common/name"),
            };

            if (app.Name == null)
            {
                return;
            }

            var contentType = GetOneIntValue(values, "config/contenttype");
            var installdir = GetOneStringValue(values, "config/installdir");
            if (contentType == 3) // game
            {
                var launch = (Dictionary<string, object>)GetOneNode(values, "config/launch");
                if (launch != null)
                {
                    foreach (Dictionary<string, object> l in launch.Values)
                    {
                        var oslist = GetOneStringValue(l, "config/oslist");
                        var executable = GetOneStringValue(l, "executable");
                        if (oslist == "windows")
                        {
                            var fullPath = path + "\\steamapps\\common\\" + installdir + "\\" + executable;
                            if (File.Exists(fullPath))
                            {
                                var clienticon = GetOneStringValue(l, "common/clienticon");

                                app.Path = fullPath;
                                app.Os = "win64";
                                app.Version = "";
                                app.ReleaseDate = "";
                                allApps.Add(app);
                                break;
                            }
                        }
                    }
                }
            }
        }

        public static void VdfReadFile(string path)
        {
            var filePath = path + "\\appcache\\appinfo.vdf";
            if (!File.Exists(filePath))
            {
                return;
            }

            var reader = new BinaryReader(new MemoryStream(File.ReadAllBytes(filePath)));

            // appinfo.vdf version
            var version = reader.ReadUInt32();

            while (true)
            {
                var key = VdfReadString(reader);
                if (key == null)
                {
                    break;
                }
                switch (key)
                {
                    case "appinfo":
                        var data = VdfReadNodes(reader);
                        ReadOneAppInfo(path, data);
                        break;
                }
            }
        }
    }
}
