/*
 * Keeps switches that stay on while at least one mod holds them, and drops every hold a mod has
 * when it goes away. Each ModHold adds itself to a shared list when constructed, which is how
 * Forget reaches them all. ModSwitches.Forget passes the departing mod on to the other holders of
 * per-mod state, and MainMenu clears the two simulation holds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// A switch that mods can hold on: it is on while any mod holds it.
    /// </summary>
    /// <remarks>
    /// A mod that goes away lets go of every hold it had, and the main menu clears them all.
    /// </remarks>
    internal sealed class ModHold
    {
        internal ModHold(string name) { this.name = name; lock (all) all.Add(this); }

        readonly string name;
        /// <summary>
        /// Volatile so that On can be read without the lock. It is written only under the mods lock
        /// and then equals mods.Count &gt; 0.
        /// </summary>
        volatile bool on;
        readonly HashSet<string> mods = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        internal bool On { get { return on; } }

        internal void Set(string mod, bool hold)
        {
            lock (mods)
            {
                // Names compare ignoring case, and a null mod counts as the empty name, so
                // Set(null, true) and Set("", false) touch the same hold.
                if (hold) mods.Add(mod ?? string.Empty); else mods.Remove(mod ?? string.Empty);
                on = mods.Count > 0;
            }
        }

        /// <summary>The main menu: every hold goes. Returns whether it was on.</summary>
        internal bool Clear()
        {
            lock (mods)
            {
                var was = on;
                if (was) Log.Write("switches: " + name + " off on the main menu (held by " + string.Join(", ", mods.ToArray()) + ")");
                mods.Clear();
                on = false;
                return was;
            }
        }

        internal static void Forget(string mod)
        {
            List<ModHold> all2;
            // The list is copied under its own lock and each hold is then locked alone, so the two
            // locks are never held together.
            lock (all) all2 = all.ToList();
            foreach (var a in all2) lock (a.mods)
            {
                if (!a.mods.Remove(mod)) continue;
                a.on = a.mods.Count > 0;
                Log.Write("switches: " + a.name + ": " + mod + "'s hold went with it" + (a.on ? string.Empty : " (now off)"));
            }
        }

        static readonly List<ModHold> all = new List<ModHold>();
    }

    internal static class ModSwitches
    {
        internal static void Forget(string mod)
        {
            ModHold.Forget(mod);
            SaveGames.ForgetLocation(mod);
            PlayerScreens.Forget(mod);
            Party.ForgetColors(mod);
            Expansions.Forget(mod);
        }

        internal static void MainMenu()
        {
            Simulation.MirrorHold.Clear();
            Simulation.FrozenHold.Clear();
            Expansions.MainMenu();
        }
    }
}
