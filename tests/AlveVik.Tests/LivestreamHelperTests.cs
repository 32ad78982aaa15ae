using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace AlveVik.Tests
{
    // J32: the livestream helper program streams until its parent exits or stream_stop is touched.
    [Collection("program")]
    public class LivestreamHelperTests
    {
        static readonly string Output = AppDomain.CurrentDomain.BaseDirectory;
        static readonly string Record = Path.Combine(Output, "OutputDuplication.log");

        static Process Start(string program, string arguments) =>
            Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false });

        static Process StartHelper(string url, int parentPid) =>
            Start("mono", $"\"{Path.Combine(Output, "GameroomLivestreamHelper.exe")}\" \"{url}\" {parentPid}");

        static void WaitForRecord(string line)
        {
            for (int i = 0; i < 100 && !(File.Exists(Record) && File.ReadAllText(Record).Contains(line)); i++)
                Thread.Sleep(100);
        }

        [Fact]
        public void StreamsUntilStopFileIsTouchedOrParentExits()
        {
            File.Delete(Record);
            File.Delete(Path.Combine(Output, "stream_stop"));
            using (Process parent = Start("sleep", "60"))
            using (Process helper = StartHelper("rtmp://127.0.0.1/live/key one", parent.Id))
            {
                WaitForRecord("startLivestream rtmp://127.0.0.1/live/key one");
                Assert.False(helper.HasExited);
                File.WriteAllText(Path.Combine(Output, "stream_stop"), "");
                Assert.True(helper.WaitForExit(10000));
                parent.Kill();
            }
            Assert.Equal(new[] { "configureStreamSettings 30 400000 5 1.5", "startLivestream rtmp://127.0.0.1/live/key one", "stop" },
                         File.ReadAllLines(Record));

            File.Delete(Record);
            File.Delete(Path.Combine(Output, "stream_stop"));
            using (Process parent = Start("sleep", "60"))
            using (Process helper = StartHelper("rtmp://127.0.0.1/live/two", parent.Id))
            {
                WaitForRecord("startLivestream");
                parent.Kill();
                Assert.True(helper.WaitForExit(10000));
            }
            Assert.Equal("stop", File.ReadAllLines(Record)[2]);
        }
    }
}
