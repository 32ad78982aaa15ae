/*
 * Runs one of two callbacks depending on whether another process already holds a named mutex. The
 * mutex stays owned while the not-running callback executes.
 */
namespace AlveVik
{
    using System;
    using System.Threading;

    public class SingleInstanceProgramHelper
    {
        public delegate void OnInstanceNotRunningDelegate();

        public delegate void OnInstanceAlreadyRunningDelegate();

        public static void RunSingleInstanceProgram(string guid, OnInstanceNotRunningDelegate onInstanceNotRunning, OnInstanceAlreadyRunningDelegate onInstanceAlreadyRunning)
        {
            using (Mutex instance = new Mutex(true, guid))
            {
                try
                {
                    // A zero timeout tests ownership without blocking, and false means another
                    // process holds the mutex. An exception here, such as an abandoned mutex, is
                    // swallowed, and the run goes ahead as if no instance were running.
                    if (!instance.WaitOne(TimeSpan.Zero, true))
                    {
                        onInstanceAlreadyRunning();
                        return;
                    }
                }
                catch
                {
                    // ignored
                }

                onInstanceNotRunning();
                try
                {
                    // Released only after onInstanceNotRunning returns, so the name stays held for
                    // the whole run.
                    instance.ReleaseMutex();
                }
                catch
                {
                    // ignored
                }
            }
        }
    }
}
