/*
 * Starts a pickpocket attempt by resolving the thief's skill through the game's own objects, and
 * declares hooks for thefts that go unnoticed, are caught, or have their suspicion adjusted.
 */
using System;
using Ouroboros.Common.Data;
using Ouroboros.Playfield.References;

namespace UnderRailWorks
{
    /// <summary>Picking pockets.</summary>
    public static class Stealing
    {
        /// <summary>Pick the victim's pocket. True if the skill could be used and the game started
        /// the attempt; not a way of knowing whether it worked.</summary>
        public static bool Pickpocket(Character thief, Character victim)
        {
            var p = thief == null ? null : thief.Entity as c5x;
            var pc = p == null ? null : p.GetAspect<amc>();
            // Each step returns false as soon as a lookup gives null or the wrong type; the thief
            // must be a c5x with an amc aspect.
            if (pc == null || victim == null) return false;
            var pm = dgk.Get<eag>();
            var skill = pm == null ? null : ecf.a(pm, new eru(new EntityAspectReference<amc, amc>(pc)), null) as eu7;
            // True needs the eu7 to report yw() and cp.b to return non-null.
            if (skill == null || !skill.yw()) return false;
            return cp.b(skill, p, victim.Entity) != null;
        }

        /// <summary>Something was taken, and the theft went unnoticed.</summary>
        public static readonly Hook<Action<Theft>> Stolen = new Hook<Action<Theft>>("Stealing.Stolen");

        /// <summary>Something was taken, and the theft was found out.</summary>
        public static readonly Hook<Action<Theft>> Caught = new Hook<Action<Theft>>("Stealing.Caught");

        /// <summary>Adjust how likely a theft is to be found out, given the game's own figure
        /// (<see cref="TheftSuspicion.Suspicion"/>) before it's decided.</summary>
        public static readonly Hook<Action<TheftSuspicion>> ModifySuspicion = new Hook<Action<TheftSuspicion>>("Stealing.ModifySuspicion");
    }
}
