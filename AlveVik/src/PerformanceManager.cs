/*
 * Reports the machine and how the client runs on it to the server log. Initialize logs the
 * hardware once, then logs the client's performance every 10 minutes: the machine's memory load,
 * the client's memory and its share of processor time since the previous report, and whether a
 * game is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AlveVik
{
    public class PerformanceManager : SingletonBase<PerformanceManager>
    {
        private const int PerformanceLogIntervalInMilliseconds = 600000;

        private System.Threading.Timer performanceTimer;
        private TimeSpan lastProcessorTime;
        private DateTime lastSampleTime;

        [StructLayout(LayoutKind.Sequential)]
        private struct MEMORYSTATUSEX
        {
            public uint dwLength;
            public uint dwMemoryLoad;
            public ulong ullTotalPhys;
            public ulong ullAvailPhys;
            public ulong ullTotalPageFile;
            public ulong ullAvailPageFile;
            public ulong ullTotalVirtual;
            public ulong ullAvailVirtual;
            public ulong ullAvailExtendedVirtual;
        }

        [DllImport("kernel32", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX lpBuffer);

        public void Initialize()
        {
            try
            {
                var memoryStatus = GetMemoryStatus();
                var screen = Screen.PrimaryScreen.Bounds;
                SingletonBase<LoggingManager>.Instance.LogHardwareData(new Dictionary<string, object>
                {
                    { "os_version", Environment.OSVersion.ToString() },
                    { "is_64bit_os", Environment.Is64BitOperatingSystem },
                    { "processor_count", Environment.ProcessorCount },
                    { "total_physical_memory", memoryStatus.ullTotalPhys },
                    { "screen_resolution", string.Format("{0}x{1}", screen.Width, screen.Height) }
                });
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }

            lastProcessorTime = Process.GetCurrentProcess().TotalProcessorTime;
            lastSampleTime = DateTime.UtcNow;
            performanceTimer = new System.Threading.Timer(_ => LogPerformance(), null,
                PerformanceLogIntervalInMilliseconds, PerformanceLogIntervalInMilliseconds);
        }

        private void LogPerformance()
        {
            try
            {
                var process = Process.GetCurrentProcess();
                var memoryStatus = GetMemoryStatus();

                // Processor time used since the last report, as a share of all processors.
                TimeSpan processorTime = process.TotalProcessorTime;
                DateTime sampleTime = DateTime.UtcNow;
                double elapsedMilliseconds = (sampleTime - lastSampleTime).TotalMilliseconds * Environment.ProcessorCount;
                double cpuPercent = elapsedMilliseconds > 0
                    ? (processorTime - lastProcessorTime).TotalMilliseconds * 100 / elapsedMilliseconds
                    : 0;
                lastProcessorTime = processorTime;
                lastSampleTime = sampleTime;

                SingletonBase<LoggingManager>.Instance.LogPerformanceData(new Dictionary<string, object>
                {
                    { "memory_load", memoryStatus.dwMemoryLoad },
                    { "available_physical_memory", memoryStatus.ullAvailPhys },
                    { "process_working_set", process.WorkingSet64 },
                    { "process_private_memory", process.PrivateMemorySize64 },
                    { "process_cpu_percent", Math.Round(cpuPercent, 2) },
                    { "in_game", GameEnvironment.InGame }
                });
            }
            catch (Exception e)
            {
                SingletonBase<LoggingManager>.Instance.LogException(e);
            }
        }

        private static MEMORYSTATUSEX GetMemoryStatus()
        {
            var memoryStatus = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX)) };
            if (!GlobalMemoryStatusEx(ref memoryStatus))
            {
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
            return memoryStatus;
        }
    }
}
