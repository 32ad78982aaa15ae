/*
 * Streams to a URL through native calls in OutputDuplication.dll for as long as a given Gameroom
 * process lives. Main reads the URL and process id from the command line. A named mutex lets only
 * the first instance stream; later instances return at once. Streaming stops when that process
 * exits, or when a stop file beside the executable has been written within the last five seconds.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.IO;

namespace GameroomLivestreamHelper
{
    class LivestreamWrapper
    {
        static string streamUrl;
        static Process gameroomProcess;

        // Streaming prefs.
        const int FrameRate = 30;
        const int BitRate = 400000;
        const float FlushCycleStart = 5;
        const float FlushCycleAfter = 1.5f;

        [DllImport("OutputDuplication.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        static extern void configureStreamSettings(int frameRate, int bitRate, float flushCycleStart, float flushCycleAfter);

        [DllImport("OutputDuplication.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        static extern Boolean startLivestream([MarshalAs(UnmanagedType.LPStr)]string streamUrl);

        [DllImport("OutputDuplication.dll", CharSet=CharSet.Unicode, CallingConvention=CallingConvention.StdCall)]
        static extern void stop();

        [STAThread]
        static void Main(string[] args)
        {
            // args[0] is the stream URL and args[1] the process id. A missing or non-numeric
            // argument, or no process with that id, throws here before the mutex is taken.
            streamUrl = args[0];
            gameroomProcess = Process.GetProcessById(Int32.Parse(args[1]));
            AlveVik.SingleInstanceProgramHelper.RunSingleInstanceProgram("91347095-451E-46D0-923B-DC266B57F0C2",
                                                                               OnInstanceNotRunning,
                                                                               OnInstanceAlreadyRunning);
        }

        private static void OnInstanceNotRunning()
        {
            if (HasGameroomExited()) return;
            configureStreamSettings(FrameRate, BitRate, FlushCycleStart, FlushCycleAfter);
            // If the native start fails, this returns without calling stop.
            if(!startLivestream(streamUrl)) return;

            // Polls once a second, so stopping can lag about a second behind the exit or the file
            // write.
            while(!HasGameroomExited() && !StopFileTouched())
            {
                Thread.Sleep(1000);
            }

            stop();
        }

        private static void OnInstanceAlreadyRunning()
        {
        }

        static bool HasGameroomExited()
        {
            if(gameroomProcess == null) return true;

            // Any exception while querying the process counts as exit, which ends the stream.
            try
            {
                gameroomProcess.Refresh();
                return gameroomProcess.HasExited;
            }
            catch
            {
                return true;
            }
        }

        static readonly string StopFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stream_stop");

        static bool StopFileTouched()
        {
            if(!File.Exists(StopFilePath)) return false;
            DateTime lastWriteTimeUtc = File.GetLastWriteTimeUtc(StopFilePath);
            // Only a recent write counts. A file written 3 s ago stops the stream, but one written
            // 10 s ago is ignored, so an old file doesn't end later runs.
            return DateTime.UtcNow.Subtract(lastWriteTimeUtc).TotalSeconds < 5;
        }
    }
}
