using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.CSharp;
using Xunit;
using static AlveVik.Tests.Driver;

namespace AlveVik.Tests
{
    // Native games (J23-J26, J33, J34): the page asks to play, the program downloads, unpacks,
    // installs, launches and hosts a small program served by the LocalServer.
    [Collection("program")]
    public class GamesTests : IDisposable
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Games = Path.Combine(Output, "Games");
        static readonly string Files = Path.Combine(Output, "server", "files");
        readonly string bits = Path.Combine(Path.GetTempPath(), "alvevik-games-" + Guid.NewGuid().ToString("N"));

        // The "game": records its arguments in ran.txt beside itself, then waits for a file "exit"
        // there and exits with the code it holds. Run with /quiet it is a dependency installer.
        const string GameSource = @"
using System; using System.IO; using System.Threading;
static class Game {
  static int Main(string[] args) {
    string dir = AppDomain.CurrentDomain.BaseDirectory, all = string.Join("" "", args);
    if (all.Contains(""/quiet"")) { File.WriteAllText(Path.Combine(dir, ""installed.txt""), all); return 0; }
    File.AppendAllText(Path.Combine(dir, ""ran.txt""), all + ""\n"");
    string exit = Path.Combine(dir, ""exit"");
    for (int i = 0; i < 600 && !File.Exists(exit); i++) Thread.Sleep(100);
    int code = File.Exists(exit) ? int.Parse(File.ReadAllText(exit)) : 0;
    File.Delete(exit);
    return code;
  }
}";

        public GamesTests()
        {
            // The BITS stand-in's job file lives under LocalApplicationData: one of its own per test.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", bits);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
            try { Directory.Delete(bits, true); } catch (IOException) { }
        }

        static void Compile(string exePath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(exePath));
            var result = new CSharpCodeProvider().CompileAssemblyFromSource(
                new CompilerParameters { GenerateExecutable = true, OutputAssembly = exePath }, GameSource);
            Assert.False(result.Errors.HasErrors, string.Join("\n", result.Errors.Cast<CompilerError>()));
        }

        static void Zip(string folder, string zipPath)
        {
            File.Delete(zipPath);
            Type.GetType("System.IO.Compression.ZipFile, System.IO.Compression.FileSystem, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", true)
                .GetMethod("CreateFromDirectory", new[] { typeof(string), typeof(string) }).Invoke(null, new object[] { folder, zipPath });
        }

        // A game zip in the server's files: game.exe, and with dependencies Gameroom/config.json
        // naming two msvc installers the zip carries and DirectX 9.0, whose installer it lacks.
        // Returns its URL path.
        static string ServeGameZip(string name, bool withDependency)
        {
            string folder = Path.Combine(Path.GetTempPath(), "alvevik-zip-" + Guid.NewGuid().ToString("N"));
            Compile(Path.Combine(folder, "game.exe"));
            if (withDependency)
            {
                Compile(Path.Combine(folder, "Gameroom", "msvc", "vcredist.exe"));
                Compile(Path.Combine(folder, "Gameroom", "msvc2", "vcredist.exe"));
                File.WriteAllText(Path.Combine(folder, "Gameroom", "config.json"), "{\"dependencies\":[" +
                    "{\"type\":\"directx\",\"version\":\"9.0\",\"folder\":\"directx\",\"installer\":\"DXSETUP\"}," +
                    "{\"type\":\"msvc\",\"folder\":\"msvc\",\"installer\":\"vcredist\"},{\"type\":\"msvc\",\"folder\":\"msvc2\",\"installer\":\"vcredist\"}]}");
            }
            Directory.CreateDirectory(Files);
            Zip(folder, Path.Combine(Files, name));
            Directory.Delete(folder, true);
            return "/files/" + name;
        }

        static string[] Ran(string versionFolder)
        {
            string ran = Path.Combine(versionFolder, "ran.txt");
            return File.Exists(ran) ? File.ReadAllLines(ran) : new string[0];
        }

        static void ExitGame(string versionFolder, int code) => File.WriteAllText(Path.Combine(versionFolder, "exit"), code.ToString());

        // J23: the page plays a game whose download fails (the page reloads once and the game is
        // no longer listed as downloading), then plays it again: BITS downloads it with progress to
        // the page, it is unzipped, its msvc dependencies installed one after the other (a newer
        // DirectX than it asks for counts as installed), the Unity launcher starts and hosts it,
        // and the page hears it runs. A crash loads the crash page; played again (now on
        // disk) and ended normally, home loads; played once more, leaving its page ends it.
        [Fact]
        public void PlayDownloadsInstallsLaunchesAndEndsAGame()
        {
            string id = "7023", version = Path.Combine(Games, id, "3");
            // DirectX 12.x, in bytes that read the same reversed: the check reverses them in place, and
            // Mono's registry hands every read the same array.
            const string DirectX = @"SOFTWARE\Microsoft\DirectX";
            using (var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(DirectX)) key.SetValue("InstalledVersion", new byte[] { 0, 0, 0, 12, 12, 0, 0, 0 });
            try
            {
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    string zip = ServeGameZip("g7023.zip", withDependency: true);
                    long zipLength = new FileInfo(Path.Combine(Files, "g7023.zip")).Length;
                    Driver.Until(() => run.Driver.Address != null, "the start URL");
                    string home = run.Driver.Address;
                    run.Driver.CallPage("setCurrentGameID", Data("app_id", id));
                    run.Driver.CallPage("provideGameDownloadProgressCallback", "function:progress");
                    run.Driver.CallPage("provideGameIsRunningCallback", "function:running");
                    run.Driver.CountLoads();
                    run.Driver.CallPage("playCampfireStandaloneGame", Data("app_id", id, "version", "3", "download_url", server.Url + "/files/missing.zip", "engine", "unity"));
                    server.WaitFor("/files/missing.zip");
                    Driver.Until(() =>
                    {
                        run.Driver.CallPage("getDownloadingItems", "function:downloading", null);
                        return Ids(run.Driver.CallsOf("downloading").Last()).Length == 0;
                    }, "the failed download to end");
                    Driver.Until(() => run.Driver.Loads == 1, "the page to reload after the failed download");
                    var play = Data("app_id", id, "version", "3", "download_url", server.Url + zip, "engine", "unity");
                    run.Driver.CallPage("playCampfireStandaloneGame", play);

                    Driver.Until(() => Ran(version).Length == 1, "the game to start", 60000);
                    Assert.Equal(1, run.Driver.Loads);
                    foreach (string msvc in new[] { "msvc", "msvc2" })
                    {
                        Assert.True(File.Exists(Path.Combine(version, "Gameroom", msvc, "installed.txt")));
                        Assert.False(File.Exists(Path.Combine(version, "Gameroom", msvc, "vcredist.exe")));
                    }
                    Assert.False(File.Exists(Path.Combine(version, id + ".zip")));
                    Assert.Contains("/pn ", Ran(version)[0]);
                    Assert.Contains("-parentHWND", Ran(version)[0]);
                    Assert.Contains(run.Driver.CallsOf("progress"), c => c == $"[\"{id}\",{zipLength},{zipLength},null]");
                    Driver.Until(() => run.Driver.CallsOf("running").Contains($"[\"{id}\",true]"), "the page to hear the game runs");

                    ExitGame(version, 3);
                    Driver.Until(() => run.Driver.Address.Contains("app_crashed") && run.Driver.Address.Contains(id), "the crash page");

                    run.Driver.CallPage("playCampfireStandaloneGame", play);
                    Driver.Until(() => Ran(version).Length == 2, "the game to start again", 30000);
                    ExitGame(version, 0);
                    Driver.Until(() => run.Driver.Address == home, "home");
                    Assert.Equal($"[\"\",false]", run.Driver.CallsOf("running").Last());

                    // Leaving the game's page ends the game, and the page hears it.
                    run.Driver.CallPage("playCampfireStandaloneGame", play);
                    Driver.Until(() => run.Driver.CallsOf("running").Last() == $"[\"{id}\",true]", "the game to run a third time", 30000);
                    run.OnUi(() => Driver.Current.Form.LoadGame("55"));
                    Assert.Equal($"[\"\",false]", run.Driver.CallsOf("running").Last());
                }
            }
            finally
            {
                Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(DirectX, false);
                if (Directory.Exists(Path.Combine(Games, id))) Directory.Delete(Path.Combine(Games, id), true);
            }
        }

        // J23, the rules under it: without BITS (its job file unreadable) a WebClient job downloads.
        // The low-integrity, user-sandbox and generic launches cannot find the game's window here
        // (see the report), so each ends with the game stopped and the page never told it runs;
        // only the user sandbox waits long enough for the game to record its arguments.
        [Fact]
        public void WithoutBitsTheGameDownloadsAndEachLaunchStartsIt()
        {
            string id = "7123", version = Path.Combine(Games, id, "1");
            Directory.CreateDirectory(Path.Combine(bits, "SharpBits"));
            File.WriteAllText(Path.Combine(bits, "SharpBits", "jobs.json"), "not json");
            try
            {
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    string zip = ServeGameZip("g7123.zip", withDependency: false);
                    long zipLength = new FileInfo(Path.Combine(Files, "g7123.zip")).Length;
                    run.Driver.CallPage("setCurrentGameID", Data("app_id", id));
                    run.Driver.CallPage("provideGameDownloadProgressCallback", "function:progress");
                    run.Driver.CallPage("provideGameIsRunningCallback", "function:running");
                    var play = Data("app_id", id, "version", "1", "download_url", server.Url + zip, "engine", "unity");
                    foreach (var model in new[] { "low_integrity", "user_sandbox", "none" })
                    {
                        int launch = run.Driver.CallsOf("running").Length;
                        run.Driver.CallPage("setCampfireStandaloneSecurityModel", model);
                        if (model == "none") play.Remove("engine");
                        run.Driver.CallPage("playCampfireStandaloneGame", play);
                        Driver.Until(() => run.Driver.CallsOf("running").Length > launch, "the launch under " + model, 60000);
                    }
                    // Only the user sandbox looks for the window long enough for the game to start.
                    string ran = Ran(version).Single();
                    Assert.StartsWith("/pn ", ran);
                    Assert.EndsWith(" -parentHWND delayed", ran);
                    Assert.DoesNotContain(run.Driver.CallsOf("running"), c => c.Contains(id));
                    Assert.Contains(run.Driver.CallsOf("progress"), c => c == $"[\"{id}\",{zipLength},{zipLength},null]");
                }
            }
            finally
            {
                StopGames(version);
            }
        }

        static void StopGames(string version)
        {
            for (int i = 0; i < 5 && Directory.Exists(version); i++) { ExitGame(version, 0); System.Threading.Thread.Sleep(300); }
            if (Directory.Exists(Path.GetDirectoryName(version))) Directory.Delete(Path.GetDirectoryName(version), true);
        }

        // J24: a segmented game: manifest.zip (manifest.json listing the files, addressed relative
        // to it), then the files into the version folder, then the launch.
        [Fact]
        public void SegmentedGameDownloadsItsManifestThenItsFilesThenLaunches()
        {
            string id = "7024", version = Path.Combine(Games, id, "6"), served = Path.Combine(Files, "seg7024");
            try
            {
                Compile(Path.Combine(served, "bin", "game.exe"));
                File.WriteAllText(Path.Combine(served, "readme.txt"), "segments");
                string listing = Path.Combine(Path.GetTempPath(), "alvevik-manifest-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(listing);
                File.WriteAllText(Path.Combine(listing, "manifest.json"), "{\"files\":[" +
                    $"{{\"path\":\"game.exe\",\"url\":\"bin/game.exe\",\"size\":{new FileInfo(Path.Combine(served, "bin", "game.exe")).Length}}}," +
                    "{\"path\":\"docs\\\\readme.txt\",\"url\":\"readme.txt\",\"size\":8}]}");
                Zip(listing, Path.Combine(served, "manifest.zip"));
                Directory.Delete(listing, true);
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    run.Driver.CallPage("setCurrentGameID", Data("app_id", id));
                    run.Driver.CallPage("provideGameDownloadProgressCallback", "function:progress");
                    run.Driver.CallPage("playCampfireStandaloneGame", Data("app_id", id, "version", "6", "type", "segmented", "engine", "unity",
                        "download_url", server.Url + "/files/seg7024/manifest.zip"));
                    Driver.Until(() => Ran(version).Length == 1, "the game to start", 60000);
                    Assert.Equal("segments", File.ReadAllText(Path.Combine(version, "docs", "readme.txt")));
                    Assert.True(File.Exists(Path.Combine(version, "manifest.json")));
                    Assert.Equal("6", File.ReadAllText(Path.Combine(Games, id, "segmented.version")));
                    var progress = run.Driver.CallsOf("progress");
                    Assert.Contains(progress, c => c.EndsWith(",\"manifest\"]"));
                    Assert.Contains(progress, c => c.EndsWith(",\"files\"]"));
                    server.WaitFor("/files/seg7024/bin/game.exe");
                }
            }
            finally
            {
                StopGames(version);
                Directory.Delete(served, true);
            }
        }

        // The ids in the JSON array a library query calls back with.
        static string[] Ids(string call) =>
            Newtonsoft.Json.Linq.JArray.Parse((string)Newtonsoft.Json.Linq.JArray.Parse(call)[0]).Select(t => (string)t).OrderBy(t => t).ToArray();

        const string JobPrefix = "2989B882-F4CD-4AD7-B95F-9CA1A2929AD6/GameDownload/";

        // J25: BITS jobs made before the start: the suspended one is cancelled, the transferred one
        // completed (the page's play then unpacks it), the running one goes on and is unpacked into
        // its version folder when done. The page's library: downloaded items, disk usage, and
        // deleting a game's data, which the library-change callback reports.
        [Fact]
        public void JobsFoundAtStartAreCancelledCompletedOrFollowedAndTheLibraryShowsThem()
        {
            string[] ids = { "7251", "7252", "7253", "7255" };
            try
            {
                using (var server = new LocalServer())
                {
                    string small = server.Url + ServeGameZip("g7252.zip", withDependency: false);
                    string big = Path.Combine(Path.GetTempPath(), "alvevik-big-" + Guid.NewGuid().ToString("N"));
                    Compile(Path.Combine(big, "game.exe"));
                    var bytes = new byte[20 << 20];
                    new Random(1).NextBytes(bytes);
                    File.WriteAllBytes(Path.Combine(big, "data.bin"), bytes);
                    Zip(big, Path.Combine(Files, "g7253.zip"));
                    Directory.Delete(big, true);

                    var manager = new SharpBits.Base.BitsManager();
                    SharpBits.Base.BitsJob Job(string id, string version, string url)
                    {
                        Directory.CreateDirectory(Path.Combine(Games, id, version));
                        var job = manager.CreateJob(JobPrefix + id, SharpBits.Base.JobType.Download);
                        job.AddFile(url, Path.Combine(Games, id, version, id + ".zip"));
                        return job;
                    }
                    Job("7251", "2", small);
                    Directory.Delete(Path.Combine(Games, "7251"), true);
                    // A download cancelled in an earlier run left its version folder empty.
                    Directory.CreateDirectory(Path.Combine(Games, "7255", "1"));
                    var transferred = Job("7252", "4", small);
                    transferred.Resume();
                    Driver.Until(() => transferred.State == SharpBits.Base.JobState.Transferred, "the transfer before the start");
                    Job("7253", "8", server.Url + "/files/g7253.zip");
                    // The third job was under way when the earlier process ended.
                    string state = Path.Combine(bits, "SharpBits", "jobs.json");
                    var jobs = Newtonsoft.Json.Linq.JArray.Parse(File.ReadAllText(state));
                    jobs.Single(j => ((string)j["displayName"]).EndsWith("7253"))["state"] = (int)SharpBits.Base.JobState.Transferring;
                    File.WriteAllText(state, jobs.ToString());

                    using (var run = new ProgramRun(server))
                    {
                        // game.exe is unpacked first; the zip goes only once its 20 MB of data is out.
                        Driver.Until(() => File.Exists(Path.Combine(Games, "7253", "8", "game.exe")) && !File.Exists(Path.Combine(Games, "7253", "8", "7253.zip")),
                            "the running job's game unpacked and its zip deleted", 30000);
                        Assert.DoesNotContain("7251", File.ReadAllText(state));
                        Assert.True(File.Exists(Path.Combine(Games, "7252", "4", "7252.zip")));

                        run.Driver.CallPage("provideGameDownloadFinishedCallback", "function:finished");
                        run.Driver.CallPage("playCampfireStandaloneGame", Data("app_id", "7252", "version", "4", "download_url", small));
                        Driver.Until(() => run.Driver.CallsOf("finished").Contains("[\"7252\"]"), "the completed job's game unpacked");
                        Assert.True(File.Exists(Path.Combine(Games, "7252", "4", "game.exe")));

                        run.Driver.CallPage("callbackOnLibraryChange", "function:library", null);
                        run.Driver.CallPage("getDownloadedItems", "function:downloaded", null);
                        Assert.Equal(new[] { "7252", "7253" }, Ids(run.Driver.CallsOf("downloaded").Single()));
                        run.Driver.CallPage("getDiskUsage", "function:usage", Data("gameId", "7253"));
                        var usage = Newtonsoft.Json.Linq.JArray.Parse(run.Driver.CallsOf("usage").Single());
                        Assert.Equal("7253", (string)usage[0]);
                        Assert.InRange((double)usage[1], 20.0, 20.1);

                        run.Driver.CallPage("deleteGameData", Data("gameId", "7253"));
                        Driver.Until(() => run.Driver.CallsOf("library").Length > 0 && !Directory.Exists(Path.Combine(Games, "7253")), "the game's data deleted");
                        run.Driver.CallPage("getDownloadedItems", "function:downloaded", null);
                        Assert.Equal(new[] { "7252" }, Ids(run.Driver.CallsOf("downloaded").Last()));
                    }
                }
            }
            finally
            {
                foreach (string id in ids) if (Directory.Exists(Path.Combine(Games, id))) Directory.Delete(Path.Combine(Games, id), true);
                File.Delete(Path.Combine(Files, "g7253.zip"));
            }
        }

        // J25: a download under way (its server holding back the second half) is listed by
        // getDownloadingItems with its progress, and the page's cancelGameDownload ends it: the
        // library callback fires and nothing is listed any more.
        [Fact]
        public void DownloadUnderWayIsListedReportedAndCancelled()
        {
            string id = "7254";
            ServeGameZip("g7254.zip", withDependency: false);
            byte[] zip = File.ReadAllBytes(Path.Combine(Files, "g7254.zip"));
            File.Delete(Path.Combine(Files, "g7254.zip"));
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            string url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)probe.LocalEndpoint).Port + "/g7254.zip";
            probe.Stop();
            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(url.Substring(0, url.LastIndexOf('/') + 1));
            listener.Start();
            new System.Threading.Thread(() =>
            {
                try
                {
                    var context = listener.GetContext();
                    context.Response.ContentLength64 = zip.Length;
                    context.Response.OutputStream.Write(zip, 0, zip.Length / 2);
                    context.Response.OutputStream.Flush();
                    System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            try
            {
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    run.Driver.CallPage("setCurrentGameID", Data("app_id", id));
                    run.Driver.CallPage("callbackOnLibraryChange", "function:library", null);
                    run.Driver.CallPage("playCampfireStandaloneGame", Data("app_id", id, "version", "5", "download_url", url, "engine", "unity"));
                    Driver.Until(() =>
                    {
                        run.Driver.CallPage("getDownloadProgress", "function:progress", Data("gameId", id));
                        return run.Driver.CallsOf("progress").Last() == $"[\"{id}\",{zip.Length / 2},{zip.Length},null]";
                    }, "half the game downloaded");
                    run.Driver.CallPage("getDownloadingItems", "function:downloading", null);
                    Assert.Equal(new[] { id }, Ids(run.Driver.CallsOf("downloading").Single()));

                    run.Driver.CallPage("cancelGameDownload", Data("gameId", id));
                    Assert.NotEmpty(run.Driver.CallsOf("library"));
                    run.Driver.CallPage("getDownloadingItems", "function:downloading", null);
                    Assert.Empty(Ids(run.Driver.CallsOf("downloading").Last()));
                }
            }
            finally
            {
                listener.Close();
                if (Directory.Exists(Path.Combine(Games, id))) Directory.Delete(Path.Combine(Games, id), true);
            }
        }

        // J33: the page's gate arcade_cleanup_old_native_game_versions deletes every version folder
        // of a game but the highest by number.
        [Fact]
        public void CleanupGateDeletesOldGameVersions()
        {
            string game = Path.Combine(Games, "7330");
            try
            {
                foreach (string version in new[] { "2", "10", "9" }) Directory.CreateDirectory(Path.Combine(game, version));
                using (var server = new LocalServer())
                using (var run = new ProgramRun(server))
                {
                    run.Driver.CallPage("setGK", new Dictionary<string, object> { { "arcade_cleanup_old_native_game_versions", true } });
                    Driver.Until(() => Directory.GetDirectories(game).Length == 1, "the old versions deleted");
                    Assert.Equal("10", Path.GetFileName(Directory.GetDirectories(game).Single()));
                }
            }
            finally
            {
                Directory.Delete(game, true);
            }
        }
    }
}
