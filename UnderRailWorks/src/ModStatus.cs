/*
 * Describes a mod's status effect and lays it on or takes it off characters through the game's
 * status system, keyed by Code, which joins Mod and Id. When the status is already on someone,
 * Apply asks ProgressHooks, removes the old one and passes the answer on before
 * StatusEffects.Apply lays a fresh one. Each turn's StatusTick goes to the handlers registered on
 * Ticked.
 */
using System;
using System.Collections.Generic;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// A status effect a mod placed in the game's own system. It is listed, removed,
    /// saved and ticked like the game's own.
    /// </summary>
    public sealed class ModStatus
    {
        internal WorksMod Owner;

        internal ModStatus() { }

        public string Mod { get; internal set; }
        public string Id { get; internal set; }
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        public string Icon { get; internal set; }
        public StatBonus[] Bonuses { get; internal set; }

        public string Code { get { return ModIds.StatusCode(Mod, Id); } }

        /// <summary>
        /// Starts at 1, and the setter raises zero or negative values to 1, so a status always
        /// allows at least one stack.
        /// </summary>
        int maxStacks = 1;

        /// <summary>How many of this can pile up on one person. 1 by default.</summary>
        public int MaxStacks
        {
            get { return maxStacks; }
            set { maxStacks = Math.Max(1, value); }
        }

        /// <summary>
        /// Created on first use of Ticked, so Tick does nothing for a status no mod listens to.
        /// </summary>
        Hook<Action<StatusTick>> ticked;

        /// <summary>Each turn this has run, on its holder.</summary>
        public Hook<Action<StatusTick>> Ticked { get { return ticked ?? (ticked = new Hook<Action<StatusTick>>(Owner, "ModStatus.Ticked (" + Id + ")")); } }

        internal void Tick(StatusTick t)
        {
            var hook = ticked;
            if (hook != null && hook.Any) hook.Run(x => x(t));
        }

        /// <summary>Lay this on someone for this many turns.</summary>
        /// <remarks>
        /// Already on them: the Applying hook is asked first; cancelling keeps it as it stands.
        /// Otherwise off it comes and on it goes.
        /// </remarks>
        public ApplyResult Apply(Character who, int turns) { return Apply(who, turns, 1); }

        /// <summary>As Apply, adding this many stacks.</summary>
        public ApplyResult Apply(Character who, int turns, int stacks)
        {
            if (who == null || !who.HasStats) return ApplyResult.NotACharacter;
            // A stack count of 0 or less becomes 1. Turns are not clamped here, only in the
            // question put to ProgressHooks, where negatives become 0.
            stacks = Math.Max(1, stacks);
            if (Has(who))
            {
                var a = ProgressHooks.Ask(who, Code, Name, Math.Max(0, turns), stacks);
                if (a != null && a.Cancelled) return ApplyResult.Refused;
                Remove(who);
                ProgressHooks.Decided(a);
            }
            // The finally clears the pending decision whether Apply returns or throws, so a
            // decision passed on above never outlives this call.
            try { return StatusEffects.Apply(who, Code, turns, stacks, true); }
            finally { ProgressHooks.Decided(null); }
        }

        public bool Has(Character who) { return who != null && who.HasStatusEffect(Code); }
        public void Remove(Character who) { ModStatusStore.Remove(this, who); }
    }
}
