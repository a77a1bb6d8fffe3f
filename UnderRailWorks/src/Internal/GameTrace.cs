/*
 * Puts what the game writes to System.Diagnostics.Trace into Works' log, one log line per line the
 * game finishes, so every mod's problems read beside the game's own messages.
 */
using System.Diagnostics;
using System.Text;

namespace UnderRailWorks.Internal
{
    internal static class GameTrace
    {
        internal static void Install()
        {
            Trace.Listeners.Add(new Listener());
        }

        /// <summary>
        /// Write collects pieces until WriteLine ends the line; the lock keeps lines of two threads
        /// apart.
        /// </summary>
        sealed class Listener : TraceListener
        {
            readonly StringBuilder line = new StringBuilder();

            public override void Write(string message)
            {
                lock (line) line.Append(message);
            }

            public override void WriteLine(string message)
            {
                string text;
                lock (line)
                {
                    text = line.Append(message).ToString();
                    line.Clear();
                }
                Log.Write("game: " + text);
            }
        }
    }
}
