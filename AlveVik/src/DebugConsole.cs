/*
 * Opens a native console and reads commands on a background thread, passing each as a message to
 * the "Debugger" target until the user quits or input ends. Start keeps one shared instance, and
 * Run will not start a second reading thread while one is alive.
 */
using System;
using System.Threading;

namespace AlveVik
{
    class DebugConsole
    {
        private static DebugConsole instance;
        private Thread debugThread;

        public static void Start()
        {
            // Not thread safe, so only use from the main app thread
            if (instance == null)
            {
                instance = new DebugConsole();
            }
            instance.Run();
        }

        private void Run()
        {
            if (debugThread != null && debugThread.IsAlive)
            {
                return;
            }

            NativeHelpers.ShowConsole();

            // A background thread does not keep the process running once the app exits.
            debugThread = new Thread(DebugLoop)
            {
                IsBackground = true,
                Priority = ThreadPriority.Lowest,
            };
            debugThread.Start();
        }

        private void DebugLoop()
        {
            while (true)
            {
                Console.Write("> ");
                string command = Console.ReadLine();
                if (command == null)
                {
                    // The console's input has ended.
                    return;
                }

                string arg = "";
                // Only the first space splits: "load a b" gives command "load" and arg "a b", and
                // a line with no space leaves arg empty.
                var spaceIndex = command.IndexOf(' ');
                if (spaceIndex != -1)
                {
                    arg = command.Substring(spaceIndex + 1);
                    command = command.Substring(0, spaceIndex);
                }

                RunCommand(command, arg);
            }
        }

        private void RunCommand(string command, string arg)
        {
            string commandLower = command.ToLowerInvariant();

            // Quit is matched without regard to case and handled here instead of being forwarded.
            if (commandLower == "q" || commandLower == "quit")
            {
                NativeHelpers.HideConsole();
                debugThread.Abort();
                return;
            }

            // Send and forget
            MessageProcessor.SendMessage("Debugger", command, arg);
        }
    }
}
