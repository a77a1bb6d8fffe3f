/*
 * Holds the data a mod fills in to show a combat, and Simulation, the static entry point for
 * showing it, freezing the game and marking it as a mirror. Freezing and mirroring are holds kept
 * per mod Id, so each mod turns only its own hold on or off. Apply opens a per-thread scope in
 * which Refuses lets changes through, and Refuses records and logs what a mirror turns away.
 */
using System;
using System.Collections.Generic;

namespace UnderRailWorks
{
    // One fighter to show: action and movement points left for its turn.
    public sealed class CombatFighter
    {
        public Character Character;
        public int ActionPoints;
        public int MovementPoints;
    }

    // A whole combat to show in a copy of the game.
    public sealed class CombatView
    {
        // False clears a combat that is being shown.
        public bool Active;

        // The round number the combat is shown at.
        public int Round;

        // The fighters in turn order.
        public List<CombatFighter> Fighters = new List<CombatFighter>();

        // Index of the fighter whose turn it is, or -1 for none.
        public int Current = -1;
    }

    // Control over a copy of the game that mods run: showing a combat in it,
    // freezing it, and refusing changes to it.
    public static class Simulation
    {
        /// <summary>
        /// Per thread and counted, so nested Apply calls keep changes allowed until the outermost
        /// one returns; an Apply on another thread does not count.
        /// </summary>
        [ThreadStatic] private static int scope;

        public static void ShowCombat(CombatView view)
        {
            crp manager = Combat.Manager;
            // Nothing is shown without a combat manager or a view.
            if (manager == null || view == null) return;

            // Failures are logged only, never thrown to the caller.
            try { Internal.CombatViewHooks.Show(manager, view); }
            catch (Exception e) { Internal.Log.Warn("combat view: " + e.Message); }
        }

        /// <summary>Whether anything some mod needs stopped is still stopped.</summary>
        public static bool Frozen { get { return FrozenHold.On; } }

        public static void SetFrozen(WorksMod mod, bool on)
        {
            // A null mod throws before any hold changes.
            if (mod == null) throw new ArgumentNullException("mod");
            FrozenHold.Set(mod.Id, on);
        }

        /// <summary>Whether some mod's copy of the game is running (and so this real one refuses to change).</summary>
        public static bool IsMirror { get { return MirrorHold.On; } }

        public static void SetMirror(WorksMod mod, bool on)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            MirrorHold.Set(mod.Id, on);
        }

        // Runs changes that are let through even in a mirror.
        public static void Apply(Action changes)
        {
            scope++;
            // The finally lowers the count even when changes throw, so a failed Apply never leaves
            // later changes allowed.
            try { changes(); }
            finally { scope--; }
        }

        // True inside Apply.
        internal static bool Applying { get { return scope > 0; } }

        // Refuses a change to a mirror outside Apply, remembers which mod asked,
        // and logs each kind of change once.
        internal static bool Refuses(string what)
        {
            // Outside a mirror, or inside Apply, nothing is refused and nothing is recorded.
            if (!IsMirror || scope > 0) return false;

            // Recorded only when a mod scope is current; the set ignores repeats.
            if (Internal.ModScope.Current != null) lock (RefusedBy) RefusedBy.Add(Internal.ModScope.Current);

            // Add returns false for a kind already logged, so each kind is logged once per
            // process; the lock guards the set across threads.
            lock (logged) if (logged.Add(what)) Internal.Log.Write("mirror: " + what + " refused (this game is a copy of another; logged once)");
            return true;
        }

        // Input and orders in a mirror, handed to mods instead of the game.
        public static readonly Hook<Action<KeyPress>> KeyNeedsTheRealGame = new Hook<Action<KeyPress>>("Simulation.KeyNeedsTheRealGame");
        public static readonly Hook<Action<ButtonPress>> ButtonNeedsTheRealGame = new Hook<Action<ButtonPress>>("Simulation.ButtonNeedsTheRealGame");
        public static readonly Hook<Action<PlayerOrder>> PlayerOrdering = new Hook<Action<PlayerOrder>>("Simulation.PlayerOrdering");

        // Every mod that has marked this game as a mirror, by its identifier.
        internal static readonly Internal.ModHold MirrorHold = new Internal.ModHold("Simulation.IsMirror");

        // Every mod that has asked for something to stand still, by its identifier, so
        // the game pauses only when none of them still wants it to.
        internal static readonly Internal.ModHold FrozenHold = new Internal.ModHold("Simulation.Frozen");
        private static readonly HashSet<string> logged = new HashSet<string>();

        // The mods that asked for a change a mirror refused.
        internal static readonly HashSet<string> RefusedBy = new HashSet<string>();
    }
}
