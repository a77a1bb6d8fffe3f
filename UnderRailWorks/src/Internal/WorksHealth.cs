/*
 * Works' own trouble: the hook groups that failed to go in (Fail) and the game members the name
 * check didn't find. Tell, on the main menu, marks a notice as pending when there is trouble the
 * player hasn't been told; Tick, each frame, shows it once no HUD is up and a popup screen exists.
 * While it shows, Showing keeps the mods' notice waiting.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks.Internal
{
    internal static class WorksHealth
    {
        /// <summary>The groups that failed, in the order they did.</summary>
        internal static readonly List<string> Failed = new List<string>();
        /// <summary>How many game members the name check didn't find.</summary>
        internal static int MissingNames;
        internal static bool Showing;
        static bool pending;
        static int toldFailed, toldMissing;

        internal static void Fail(string group)
        {
            lock (Failed) if (!Failed.Contains(group)) Failed.Add(group);
        }

        internal static void Tell()
        {
            lock (Failed) if (Failed.Count > toldFailed || MissingNames > toldMissing) pending = true;
        }

        internal static void Tick()
        {
            if (!pending || Showing || Hud.Exists || UiPopups.Screen() == null) return;
            string[] failed;
            lock (Failed) failed = Failed.ToArray();
            string text = (failed.Length > 0 ? "These parts of UnderRailWorks didn't start, so the game's own behaviour is used there and mods using them won't see those events: " + string.Join(", ", failed) + "." : string.Empty)
                + (MissingNames > 0 ? (failed.Length > 0 ? "\n" : string.Empty) + MissingNames + " game members Works uses weren't found in this game version." : string.Empty)
                + "\n\nThe rest works. Details are in UnderRailWorks.log (please include it when reporting this).";
            // Nothing is marked told when it can't be shown now: the next frame tries again.
            if (!Ui.Choose(null, "UnderRailWorks", text, pick => Showing = false, "OK")) return;
            pending = false;
            Showing = true;
            toldFailed = failed.Length;
            toldMissing = MissingNames;
            Log.Always("health: told the player: " + text.Replace("\n\n", "\n").Replace("\n", " | "));
        }
    }
}
