using System;
using System.Collections.Generic;

namespace AlveVik
{
    /// <summary>
    /// Passes commands between parts of the program by channel name: the debug console sends on
    /// "Debugger", and MainForm listens there.
    /// </summary>
    public static class MessageProcessor
    {
        private static readonly Dictionary<string, List<Action<string, object>>> listeners =
            new Dictionary<string, List<Action<string, object>>>();

        public static void RegisterListener(string channel, Action<string, object> listener)
        {
            lock (listeners)
            {
                if (!listeners.TryGetValue(channel, out var channelListeners))
                {
                    channelListeners = new List<Action<string, object>>();
                    listeners[channel] = channelListeners;
                }
                channelListeners.Add(listener);
            }
        }

        public static void SendMessage(string channel, string command, object arg)
        {
            Action<string, object>[] channelListeners;
            lock (listeners)
            {
                if (!listeners.TryGetValue(channel, out var registered))
                {
                    return;
                }
                channelListeners = registered.ToArray();
            }

            foreach (var listener in channelListeners)
            {
                listener(command, arg);
            }
        }
    }
}
