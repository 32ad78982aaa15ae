/*
 * Runs one of two callbacks depending on whether a named system-wide mutex can be held: the holder
 * runs onInstanceNotRunning while keeping the mutex, and any other process runs
 * onInstanceAlreadyRunning.
 */
using System;
using System.Threading;

namespace AlveVik
{
    public class SingleInstanceProgramHelper
    {
        public delegate void OnInstanceNotRunningDelegate();
        public delegate void OnInstanceAlreadyRunningDelegate();

        public static void RunSingleInstanceProgram(string guid, OnInstanceNotRunningDelegate onInstanceNotRunning, OnInstanceAlreadyRunningDelegate onInstanceAlreadyRunning)
        {
            using (Mutex mutex = new Mutex(true, guid))
            {
                try
                {
                    // A zero timeout makes this a non-blocking test. If the previous owner ended
                    // without releasing, the exception is swallowed and this process carries on as
                    // the running instance.
                    if (!mutex.WaitOne(TimeSpan.Zero, true))
                    {
                        onInstanceAlreadyRunning();
                        return;
                    }
                }
                catch { /*AbandonedMutexException. Catch and ignore.*/ }

                onInstanceNotRunning();

                try
                {
                    mutex.ReleaseMutex();
                }
                catch { /*discard release errors*/ }

                return;
            }     
        }
    }
}
