/*
 * Keeps a per-game map from each controlled entity to the id of the mod that took it. Take and
 * Release edit it under its lock, ControlHooks reads it on every turn and move, and an owner hook
 * drops a mod's entries when that mod goes.
 */
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;
using TimelapseVertigo.Rules.Events;
using Ouroboros.Common;
using Ouroboros.Common.Aspects.BoardGame;

namespace UnderRailWorks
{
    /// <summary>
    /// Lets a mod put a character other than the player under the player's
    /// control, and hand it back again.
    /// </summary>
    public static class CharacterControl
    {
        internal static readonly Dictionary<b0b, string> Taken = PerGame.Track(new Dictionary<b0b, string>(), "controlled characters");

        static CharacterControl()
        {
            // Registering in the static constructor puts the owner hook in place before the first
            // Take can add an entry.
            lock (ModScope.Hooks) ModScope.Hooks.Add(new Owners());
        }

        /// <summary>
        /// Put a character under the player's control. Nothing is moved.
        /// </summary>
        public static bool Take(WorksMod mod, Character c)
        {
            // Refuses null, the player, and entities that are not c5x or have no amc aspect;
            // taking an already taken character just replaces its owner id.
            if (c == null || c.IsPlayer || !((object)c.Entity is c5x) || c.Entity.GetAspect<amc>() == null) return false;

            lock (Taken) Taken[c.Entity] = mod.Id;
            return true;
        }

        public static void Release(Character c)
        {
            if (c == null) return;

            bool was;
            lock (Taken) was = Taken.Remove(c.Entity);
            // The turn clock is cleared only when an entry was actually removed.
            if (was) ControlHooks.ResetTurnClock(c.Entity as c5x);
        }

        public static bool IsControlled(Character c)
        {
            lock (Taken) return c != null && Taken.ContainsKey(c.Entity);
        }

        /// <summary>Every character a mod is controlling.</summary>
        public static IList<Character> All
        {
            get { lock (Taken) return Taken.Keys.Where(e => e.ag() != null).Select(Character.Of).ToList(); }
        }

        sealed class Owners : IModOwned
        {
            public void RemoveOwner(string mod)
            {
                lock (Taken) foreach (var e in Taken.Where(kv => kv.Value == mod).Select(kv => kv.Key).ToList()) Taken.Remove(e);
            }
        }
    }
}
