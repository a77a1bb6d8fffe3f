/*
 * Public face of loot changes. Add stores chance rules in LootHooks.Rules and makes sure the
 * built-in rule runner is the first Rolling hook. Each patched roll then arrives as a LootRoll
 * over the game's rolled list. LootRoll edits that list in place, so what one hook adds or removes
 * is what later hooks and the game see.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Adds to and changes the loot that is rolled: rules that add an
    /// item by chance, and hooks on each roll.
    /// </summary>
    public static class Loot
    {
        /// <summary>
        /// Adds a rule: on each loot roll that <c>where</c> accepts, the
        /// item at <c>itemPath</c> is added, <c>count</c> stacks of it,
        /// with the chance <c>chance</c> (0 to 1).
        /// </summary>
        public static void Add(WorksMod mod, Func<LootRoll, bool> where, string itemPath,
            double chance, int count = 1)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (where == null) throw new ArgumentNullException("where");
            // Registers the rule runner before the rule is stored, so a stored rule always has
            // something to run it; calling Use again does nothing.
            LootHooks.Use();
            // Rules run in the order added, across all mods. Chance is compared with a draw from
            // [0, 1): 0.25 adds the item on about one roll in four, 0 never adds it, and 1 or more
            // always does.
            LootHooks.Rules.Add(new LootHooks.Rule
            {
                Mod = mod.Id,
                Where = where,
                Path = itemPath,
                Chance = chance,
                Count = count,
            });
        }

        /// <summary>
        /// As <see cref="Add(WorksMod, Func{LootRoll, bool}, string, double, int)"/>
        /// with a chance that can depend on the roll, evaluated in order
        /// alongside the other rules.
        /// </summary>
        public static void Add(WorksMod mod, Func<LootRoll, bool> where, string itemPath,
            Func<LootRoll, double> chance, int count = 1)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            if (where == null) throw new ArgumentNullException("where");
            // When ChanceOf is set it is used instead of Chance, and it is called only after where
            // has accepted the roll.
            if (chance == null) throw new ArgumentNullException("chance");
            LootHooks.Use();
            LootHooks.Rules.Add(new LootHooks.Rule
            {
                Mod = mod.Id,
                Where = where,
                Path = itemPath,
                ChanceOf = chance,
                Count = count,
            });
        }

        /// <summary>
        /// Takes out all of this mod's loot rules that were added with
        /// <c>where</c>.
        /// </summary>
        public static void Remove(WorksMod mod, Func<LootRoll, bool> where)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            // where is matched by delegate equality, so pass the same delegate that was given to
            // Add; rules of other mods are never touched.
            LootHooks.Rules.RemoveAll(r => r.Mod == mod.Id && r.Where == where);
        }

        /// <summary>
        /// When loot is rolled, with the rolled list
        /// (<see cref="LootRoll.Items"/>); the mods' chance-based rules
        /// run first.
        /// </summary>
        public static readonly Hook<Action<LootRoll>> Rolling = new Hook<Action<LootRoll>>("Loot.Rolling");

        /// <summary>For generated loot.</summary>
        public static readonly Hook<Action<LootTarget>> Generated = new Hook<Action<LootTarget>>("Loot.Generated");
    }

    /// <summary>
    /// A loot roll being made: who it is for and what has been rolled.
    /// Handed to the <see cref="Loot.Rolling"/> hooks.
    /// </summary>
    public sealed class LootRoll
    {
        /// <summary>
        /// The game's own rolled list, not a copy; Add and Remove change it directly.
        /// </summary>
        internal List<bmd> List;

        internal LootRoll() { }

        /// <summary>The character the loot is rolled for, if any.</summary>
        public Character Character { get; internal set; }

        /// <summary>The container the loot is rolled for, if any.</summary>
        public Container Container { get; internal set; }

        /// <summary>The items rolled so far.</summary>
        public IList<Item> Items
        {
            // Entries whose a() is null are left out, and the result is a new list on each call.
            get { return List.Where(b => b.a() != null).Select(b => new Item(b.a())).ToList(); }
        }

        /// <summary>
        /// Adds <c>stacks</c> of the item at <c>itemPath</c> to the roll.
        /// False for an unknown item or fewer than one stack.
        /// </summary>
        public bool Add(string itemPath, int stacks = 1, LootEquip equip = LootEquip.None)
        {
            // Unlike store shipments, counts are not raised: stacks of 0 gives false and nothing
            // is added.
            if (stacks < 1 || string.IsNullOrEmpty(itemPath)) return false;
            coh item = ez2.a(itemPath);
            if (item == null) return false;
            item.agh(stacks);
            item.b(true);
            item.a(true);
            // Appended after what the game rolled and anything that earlier hooks added.
            List.Add(new bmd(item, equip));
            return true;
        }

        /// <summary>Takes an item out of the roll.</summary>
        public bool Remove(Item item)
        {
            // Matches by reference to the wrapped object and removes every entry holding it; true
            // if at least one entry went.
            return item != null && List.RemoveAll(b => object.ReferenceEquals(b.a(), item.Game)) > 0;
        }
    }
}
