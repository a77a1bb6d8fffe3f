/*
 * Gives mods a per-character view of gear and quick slots that can read, equip and unequip through
 * the game's own objects, and reports changes made by two patched gear methods. Equipment holds
 * only a function that finds the character, so every member looks the character up again and
 * throws once it is gone. Equip and ToQuickSlot run the same checks in the same order and ask the
 * Equipping hook in the character's party scope before z5 is called or anything is moved.
 * EquipmentHooks adds postfixes to two gear methods that raise Equipped and Unequipped, after
 * matching the gear to the player or to a world character.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TimelapseVertigo.Generators.Items;
using TimelapseVertigo.Rules.Characters;
using TimelapseVertigo.Rules.Items;
using UnderRailWorks.Internal;
using GameCharacter = efk;
using GameItem = coh;
using GameGear = acd;
using AutoEquip = bn;
using ItemHolder = dbi;

namespace UnderRailWorks
{
    /// <summary>
    /// A piece of gear that was just put on or taken off, raised from the game's own gear
    /// methods, whatever did it.
    /// </summary>
    public sealed class EquipChange
    {
        /// <summary>
        /// Only the library builds these, so handlers always get one that is already filled in.
        /// </summary>
        internal EquipChange() { }

        /// <summary>Who it went onto or came off: the player, or any other character the world holds.</summary>
        public Character Character { get; internal set; }
        /// <summary>
        /// A fresh wrapper around the game item that moved.
        /// </summary>
        public Item Item { get; internal set; }
    }

    /// <summary>
    /// Gets an item onto a character's gear or quick slots and off again.
    /// </summary>
    public sealed class Equipment
    {
        /// <summary>
        /// Asked before <see cref="Equip(Item, bool)"/> or <see cref="ToQuickSlot"/> puts an item on.
        /// Cancelling refuses it: the piece stays exactly where it was.
        /// </summary>
        public static readonly Hook<Action<EquipAttempt>> Equipping = new Hook<Action<EquipAttempt>>("Equipment.Equipping");
        /// <summary>After a piece is put on.</summary>
        public static readonly Hook<Action<EquipChange>> Equipped = new Hook<Action<EquipChange>>("Equipment.Equipped");
        /// <summary>After a piece is taken off.</summary>
        public static readonly Hook<Action<EquipChange>> Unequipped = new Hook<Action<EquipChange>>("Equipment.Unequipped");
        /// <summary>
        /// The function is called on every access instead of its result being stored, so an
        /// Equipment object never keeps a character of its own.
        /// </summary>
        private readonly Func<GameCharacter> owner;

        internal Equipment(Func<GameCharacter> owner) { this.owner = owner; }

        /// <summary>
        /// Every member goes through here, so all of them throw InvalidOperationException once the
        /// function yields null.
        /// </summary>
        private GameCharacter Owner => owner() ?? throw new InvalidOperationException("the character is gone");

        /// <summary>The piece in an equip slot, or null. Never modifies anything.</summary>
        public Item this[EquipSlot slot]
        {
            get
            {
                // Slot gives null both for an empty slot and for an EquipSlot value it has no case
                // for.
                var s = Slot(Owner.w(), slot);
                return s == null ? null : new Item(s);
            }
        }

        /// <summary>Every occupied equip slot, by key.</summary>
        public IDictionary<EquipSlot, Item> All
        {
            get
            {
                var c = Owner.w();
                // A new dictionary is built on each read, and empty slots get no key. Changing the
                // dictionary leaves the gear untouched.
                var r = new Dictionary<EquipSlot, Item>();
                foreach (EquipSlot s in Enum.GetValues(typeof(EquipSlot)))
                {
                    var x = Slot(c, s);
                    if (x != null) r[s] = new Item(x);
                }
                return r;
            }
        }

        /// <summary>
        /// Every usable quick slot, in order, as items; an empty one gives null.
        /// </summary>
        public IList<Item> QuickSlots
            => Owner.w().d().Where(s => s.ph()).Select(s => s.a() == null ? null : new Item(s.a())).ToList();

        /// <summary>
        /// Puts it into the slot its own kind of item normally goes in. False, leaving it
        /// where it is, if it can't go anywhere.
        /// </summary>
        public bool Equip(Item item) => Equip(item, false);

        /// <summary>
        /// As <see cref="Equip(Item)"/>, but into the gear's other weapon if <paramref
        /// name="secondary"/>.
        /// </summary>
        public bool Equip(Item item, bool secondary)
        {
            if (item == null) return false;
            var who = Owner;
            // The first three checks refuse before anything is called that changes state. Refused
            // comes after the z2 check, so handlers are asked only about items that pass it.
            if (!who.m().z2().Contains(item.Game)) return false;
            if (Refused(who, item)) return false;
            // From here on, every way out that does not equip calls z3 with the item and false
            // before leaving, as both the catch and the false path below do.
            if (!who.m().z5(item.Game)) return false;
            // The variable exists only to fill the ref parameter, and its value afterwards is
            // ignored.
            int _ = 0;
            bool on;
            try
            {
                on = AutoEquip.a(who, item.Game,
                    secondary ? AutoEquipMode.WeaponSecondary : AutoEquipMode.Normal, ref _);
            }
            catch { who.m().z3(item.Game, false); throw; }
            if (on)
            {
                // bl() is called only on paths where something changed: here, in ToQuickSlot and
                // in Unequip.
                who.bl();
                return true;
            }
            who.m().z3(item.Game, false);  // nothing free and nothing to replace
            return false;
        }

        /// <summary>
        /// Onto a quick slot, or the first free one if <paramref name="slot"/> is negative;
        /// false if there's no slot to put it on.
        /// </summary>
        public bool ToQuickSlot(Item item, int slot = -1)
        {
            if (item == null) return false;
            var who = Owner;
            // Indices here count every slot, while QuickSlots leaves out slots whose ph() is
            // false, so a position in that list can differ from the index this method takes.
            var slots = who.w().d();
            // With a negative slot, this picks the first index below both n() and the array length
            // whose slot passes ph() and holds nothing. DefaultIfEmpty turns no match into -1,
            // which the next check refuses. For example, with n() of 4 and six slots where 0 and 1
            // are full and 2 fails ph(), slot becomes 3.
            if (slot < 0) slot = Enumerable.Range(0, Math.Min(who.n(), slots.Length))
                .Where(i => slots[i].ph() && slots[i].a() == null)
                .DefaultIfEmpty(-1).First();
            // An explicit index must lie in the same range and pass ph(), but it may already hold
            // an item, and SwapIn is given that slot as it is.
            if (slot < 0 || slot >= Math.Min(who.n(), slots.Length) || !slots[slot].ph()) return false;
            if (!who.m().z2().Contains(item.Game)) return false;
            if (Refused(who, item)) return false;
            if (!who.m().z5(item.Game)) return false;
            AutoEquip.SwapIn<GameItem>(slots[slot], (ItemHolder)who.m(), item.Game);
            who.bl();
            return true;
        }

        /// <summary>
        /// Asks <see cref="Equipping"/>, in the character's party scope, whether a handler refuses
        /// the item. Without handlers nothing is refused.
        /// </summary>
        private static bool Refused(GameCharacter who, Item item)
        {
            // Without handlers, no EquipAttempt is built and Combat.OfData is never called.
            if (!Equipping.Any) return false;
            var character = Combat.OfData(who);
            var a = new EquipAttempt { Character = character, Item = item };
            // Every handler gets the same EquipAttempt, so a cancel from any of them is still set
            // when Cancelled is read below.
            Party.As(character, () => Equipping.Run(h => h(a)));
            return a.Cancelled;
        }

        /// <summary>What came off, or null if the slot was empty.</summary>
        public Item Unequip(EquipSlot slot)
        {
            var who = Owner;
            // The piece is read before c removes it, so the returned Item wraps what came off.
            var s = Slot(who.w(), slot);
            if (s == null) return null;
            who.w().c(s);
            who.m().z3(s, false);
            who.bl();
            return new Item(s);
        }

        /// <param name="who">The resolved gear, never null.</param>
        private static GameItem Slot(GameGear who, EquipSlot slot)
        {
            switch (slot)
            {
                case EquipSlot.Helmet: return who.g().a();
                case EquipSlot.Armor: return who.l().a();
                case EquipSlot.Belt: return who.e().a();
                case EquipSlot.Boots: return who.f().a();
                case EquipSlot.Shield: return who.h().a();
                case EquipSlot.PrimaryWeapon: return who.j()[WeaponKey.Primary].a();
                case EquipSlot.SecondaryWeapon: return who.j()[WeaponKey.Secondary].a();
                // An EquipSlot with no case reads as empty, so All and the indexer skip it and
                // Unequip returns null for it.
                default: return null;
            }
        }

        /// <summary>
        /// Every piece the character wears, including those in mod-defined slots.
        /// </summary>
        public IList<Item> Worn => ModSlots.WornList(Owner.w()).Select(i => new Item(i)).ToList();
    }

    /// <summary>
    /// Raises <see cref="Equipment.Equipped"/> and <see cref="Equipment.Unequipped"/> after the
    /// game's own gear methods that put a piece on and take it off.
    /// </summary>
    internal static class EquipmentHooks
    {
        /// <summary>
        /// Both lookups throw unless exactly one method matches, because Single demands one: a
        /// void, non-public instance method taking a single GameItem. Method a gets the Off postfix
        /// and b gets the On postfix.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Func<string, HarmonyMethod> P = n => new HarmonyMethod(typeof(EquipmentHooks)
                .GetMethod(n, BindingFlags.NonPublic | BindingFlags.Static));
            Func<string, System.Reflection.MethodInfo> M = n => typeof(GameGear)
                .GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                .Single(x => x.Name == n && x.ReturnType == typeof(void)
                             && x.GetParameters().Length == 1
                             && x.GetParameters()[0].ParameterType == typeof(GameItem));
            harmony.Patch(M("a"), postfix: P("Off"));
            harmony.Patch(M("b"), postfix: P("On"));
        }

        /// <summary>
        /// Harmony fills __instance with the gear and __0 with the method's first argument, the
        /// item.
        /// </summary>
        private static void On(GameGear __instance, GameItem __0)
        {
            // Nothing thrown here propagates out of the postfix; failures go to PatchGuard.Failed
            // under this label.
            try { Raise(Equipment.Equipped, __instance, __0); }
            catch (Exception e) { PatchGuard.Failed("Equipment.On", e); }
        }
        private static void Off(GameGear __instance, GameItem __0)
        {
            try { Raise(Equipment.Unequipped, __instance, __0); }
            catch (Exception e) { PatchGuard.Failed("Equipment.Off", e); }
        }

        private static void Raise(Hook<Action<EquipChange>> hook, GameGear gear, GameItem item)
        {
            // With no handlers or a null item, no owner lookup is made.
            if (!hook.Any || item == null) return;
            try
            {
                // Errors while finding the owner or inside a handler are only logged as warnings,
                // so the catches in On and Off see only what escapes this one.
                var who = OwnerOf(gear);
                if (who == null) return;  // no known character wears this gear
                var a = new EquipChange { Character = who, Item = new Item(item) };
                hook.Run(h => h(a));
            }
            catch (Exception e) { Log.Warn("equipment: " + e.Message); }
        }

        /// <summary>Whichever character is wearing this gear now.</summary>
        private static Character OwnerOf(GameGear gear)
        {
            var p = World.Player;
            // The player is tried first, and only when HasStats holds. After that, the first world
            // character whose gear matches wins.
            if (p != null && p.HasStats && p.HasGear(gear)) return p;
            foreach (var c in World.Characters) if (c.HasGear(gear)) return c;
            return null;
        }
    }
}
