/*
 * Mods that watch Works' log. Log lines are written on any thread; they wait here until the next
 * frame's Deliver hands them, in order, to the Lines hook's handlers on the game's thread. Lines
 * are kept only while someone watches.
 */
using System;
using System.Collections.Generic;

namespace UnderRailWorks
{
    public static class Observers
    {
        /// <summary>Each line of UnderRailWorks.log, as written (the time in front).</summary>
        public static readonly Hook<Action<string>> Lines = new Hook<Action<string>>("Observers.Lines");

        static readonly List<string> waiting = new List<string>();

        internal static void Add(string line)
        {
            if (!Lines.Any) return;
            lock (waiting) waiting.Add(line);
        }

        /// <summary>Once a frame.</summary>
        internal static void Deliver()
        {
            string[] lines;
            lock (waiting)
            {
                if (waiting.Count == 0) return;
                lines = waiting.ToArray();
                waiting.Clear();
            }
            foreach (string line in lines) Lines.Run(h => h(line));
        }
    }
}
