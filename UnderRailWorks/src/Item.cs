/*
 * Wraps one live game Content stack for mods, reading count, name, price, weight, condition and
 * kind from the game object at each access. Equality and hashing use the identity of the wrapped
 * object, so two wrappers made at different times around the same stack are equal and hash alike.
 * Mod values pass through ValueKey, which qualifies the key with the mod id, into the stack's
 * state bag through GetGameValue and SetGameValue. Split lowers this stack's count and returns a
 * loose new stack. Pack and Unpack carry lists of stacks through the game's compressed save
 * serializer by way of a temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Ouroboros.Common.Data;
using Content = coh;
using ContentDefinition = bk3;

namespace UnderRailWorks {
    /// <summary>One stack of an item: the game's <see cref="Content"/>, wrapped.</summary>
    /// <remarks>
    /// Wraps a live <c>Content</c> object, not a copy: the stack's count, name and price are the game's own, read at the moment asked.
    /// <para>Identity: "same item" is <c>ReferenceEquals</c> on <see cref="Game"/>.</para>
    /// </remarks>
    public sealed class Item {
        /// <summary>The instance: a game <c>Content</c>.</summary>
        internal readonly Content Game;
        /// <summary>
        /// The wrapper holds the reference only, so every change made through it acts directly on
        /// the game's stack.
        /// </summary>
        internal Item(Content item) => this.Game = item;
        /// <summary>Same stack object.</summary>
        public override bool Equals(object obj) {
            var other = obj as Item;
            return other != null && ReferenceEquals(other.Game, this.Game);
        }
        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash, which matches the reference test in
        /// Equals even if Content overrides its own hash.
        /// </summary>
        public override int GetHashCode() => this.Game == null ? 0 : RuntimeHelpers.GetHashCode(this.Game);
        /// <summary>
        /// ReferenceEquals handles two nulls first. A null left side with a non-null right side
        /// gives false without calling Equals.
        /// </summary>
        public static bool operator ==(Item a, Item b) => ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        public static bool operator !=(Item a, Item b) => !(a == b);
        /// <summary>The item code the game files the item by (<c>"consumable.cac"</c>). Empty for content with no definition.</summary>
        public string Code => this.Game.Definition == null ? string.Empty : this.Game.Definition.ItemCode;
        /// <summary>Rounds loaded: only firearms have a magazine; -1 for everything else.</summary>
        public int LoadedRounds {
            get {
                var f = this.Game as Firearm;
                // A firearm with no ammunition list also gives -1, not 0.
                return f == null || f.Ammunition == null ? -1 : f.Ammunition.Count;
            }
        }

        /// <summary>
        /// Divides the stack: <paramref name="stacks"/> leave it and come back as <i>a new stack</i>, which is not put anywhere.
        /// <c>null</c> for a count that leaves either side empty.
        /// </summary>
        public Item Split(int stacks) {
            // Both sides must keep at least one item: from a stack of 5, only 1 to 4 are accepted,
            // and 0 or 5 return null.
            if (stacks <= 0 || stacks >= this.Game.Stacks) return null;
            // The copy is taken before any count changes, so it carries this stack's state. The
            // piece then gets the split count and the original loses it: splitting 2 from 5 leaves
            // 3 here and 2 in the piece.
            var piece = this.Game.Copy();
            piece.SetStacks(stacks);
            var old = this.Game;
            old.SetStacks(old.Stacks - stacks);
            return new Item(piece);
        }
        /// <summary>Whether it is a quest item (<c>ItemQuality.Q3</c>, or the <c>plot.</c> prefix).</summary>
        public bool IsQuestItem {
            get {
                var d = this.Game.Definition;
                // A null item code is treated as empty, so the prefix test cannot throw. The
                // prefix match ignores case.
                return d != null && (d.ItemQuality == ItemQuality.Q3 || (d.ItemCode ?? string.Empty).StartsWith("plot.", StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// The definition's name; empty for content with no definition.
        /// </summary>
        public string Name => this.Game.Definition == null ? string.Empty : this.Game.Definition.Name;
        /// <summary>
        /// How many are in the stack. Settable in place, never below 1.
        /// </summary>
        public int Stacks { get => this.Game.Stacks; set => this.Game.SetStacks(Math.Max(1, value)); }
        /// <summary>The price of the stack per the game.</summary>
        public int Value => this.Game.Price();
        /// <summary>The game's item price.</summary>
        public int StackValue => this.Game.ItemPrice();
        /// <summary>Weight per the game.</summary>
        public double Weight => this.Game.Weight;
        /// <summary>The content class name, for diagnostics, marked when the definition is a quick-slot one.</summary>
        internal string DebugKind => this.Game.GetType().Name + (this.Game.Definition != null && this.Game.Definition.IsQuickSlot ? " quickslot" : string.Empty);
        /// <summary>The readable form: the name plus <c>" xN"</c> when the stack holds more than one.</summary>
        public override string ToString() => this.Name + (this.Stacks > 1 ? " x" + this.Stacks : string.Empty);

        /// <summary>The full type name of the definition's first ability; null for a stack with no ability.</summary>
        public string AbilityId {
            get {
                var abilities = this.Game.Definition == null ? null : this.Game.Definition.AbilityInfo;
                // Only the first ability entry is read. An empty list, or a null ability in that
                // entry, gives null.
                return abilities == null || abilities.Count == 0 || abilities[0].Ability == null ? null : abilities[0].Ability.GetType().FullName;
            }
        }
        /// <summary>A key for this one stack: the game's reference id, as text.</summary>
        public string Id => this.Game.ReferenceId.ToString();
        public ItemKind Kind => KindOf(this.Game.Definition);
        /// <summary>
        /// The tests run in order, so a definition that matches several types takes the first. The
        /// consumable flag is checked only after every type test fails, and a null definition gives
        /// Other.
        /// </summary>
        internal static ItemKind KindOf(ContentDefinition d) {
            if (d is WeaponDefinition) return ItemKind.Weapon;
            if (d is ClothingDefinition) return ItemKind.Armor;
            if (d is ShieldDefinition) return ItemKind.Shield;
            if (d is ProgramDefinition) return ItemKind.Component;
            if (d is AmmoDefinition) return ItemKind.Ammo;
            if (d is CurrencyDefinition) return ItemKind.Currency;
            if (d is ThrowableDefinition) return ItemKind.Throwable;
            if (d != null && d.IsConsumable) return ItemKind.Consumable;
            return ItemKind.Other;
        }
        /// <summary>Item tier; 0 when the item has no definition.</summary>
        public int Tier => this.Game.Definition == null ? 0 : (int)this.Game.Definition.ItemTier;
        /// <summary>Condition in [0..1]: 1 for anything but a weapon, armor or shield and for an infinite item, else current over maximum condition points.</summary>
        public double Condition {
            get {
                var d = this.Game.Definition;
                // Only weapons, armor and shields wear. Everything else, a missing definition and
                // an infinite item all read as full condition.
                if (d == null || d.InfiniteItem || this.Kind != ItemKind.Weapon && this.Kind != ItemKind.Armor && this.Kind != ItemKind.Shield)
                    return 1;
                var max = this.Game.MaximumConditionPoints;
                // A maximum of zero or less gives 1. Otherwise the ratio is clamped into 0..1.
                return max <= 0 ? 1 : Math.Max(0, Math.Min(1, this.Game.GetConditionPoints() / max));
            }
        }
        /// <summary>The use tags of the definition's abilities; empty for none.</summary>
        public IList<string> Uses {
            get {
                var d = this.Game.Definition;
                var abilities = d == null ? null : d.AbilityInfo;
                // Entries with a null ability are skipped. A new list is built on each read, so
                // changing it does not touch the definition.
                return abilities == null ? new List<string>() : abilities.Where(kv => kv.Ability != null).Select(kv => kv.Ability.UseTag).ToList();
            }
        }

        /// <summary>Reads a value a mod stored with <see cref="SetValue"/> under its own key. Null when nothing of that name was set on it.</summary>
        public object GetValue(WorksMod mod, string key) => this.GetGameValue(ValueKey(mod, key));
        /// <summary>Stores <paramref name="value"/> on this one stack under the mod's own key, in the stack's state bag. The value
        /// must be plain data (numbers, bool, string, <c>DateTime</c>, <c>Guid</c>).</summary>
        public void SetValue(WorksMod mod, string key, object value) => this.SetGameValue(ValueKey(mod, key), value);

        /// <summary>
        /// Rejects a null mod, checks the key through CheckContentId, then qualifies it with the
        /// mod's id, so two mods using the same key write to different slots.
        /// </summary>
        static string ValueKey(WorksMod mod, string key) {
            if (mod == null) throw new ArgumentNullException("mod");
            return Internal.ModIds.Qualified(mod.Id, Internal.ModIds.CheckContentId("item value", key));
        }

        /// <summary>
        /// Reads a key in the stack's state bag: null when the key was never set on this stack, the stored object otherwise.
        /// </summary>
        public object GetGameValue(string key) {
            var state = this.Game.StateCopy;
            // HasProperty is tested before indexing, so a null key, a missing state or an unset
            // key all give null instead of throwing.
            return key == null || state == null || !state.HasProperty(key) ? null : state[key];
        }

        /// <summary>Stores a value under a key in the stack's state bag (or drops it with <c>null</c>), as <see cref="GetGameValue"/> reads it.
        /// Only plain kinds (numbers, bool, string, <c>DateTime</c>, <c>Guid</c>).</summary>
        public void SetGameValue(string key, object value) {
            if (key == null) throw new ArgumentNullException("key");
            // Null removes the key instead of storing it, which is why a read treats a removed key
            // and a never-set key alike.
            if (value == null) { this.Game.StateCopy.RemoveProperty(key); return; }
            var type = value.GetType();
            // Primitive types cover the number types, bool and char. Decimal, string, DateTime and
            // Guid are let through by name, and any other type throws before the bag is touched.
            if (!type.IsPrimitive && type != typeof(string) && type != typeof(decimal)
                && type != typeof(DateTime) && type != typeof(Guid))
                throw new ArgumentException("Item.SetValue: only plain values (numbers, bool, string, DateTime, Guid), not " + type.FullName);
            this.Game.StateCopy[key] = value;
        }

        /// <summary>
        /// The item's definition, wrapped; null for content with no definition.
        /// </summary>
        public ItemDefinition Definition => this.Game.Definition == null ? null : new ItemDefinition(this.Game.Definition);
        /// <summary>Has the game make this stack its own copy.</summary>
        public void MakeUnique() => this.Game.MakeBranded();

        /// <summary>Serializes the items to a byte blob through the game's own compressed save serializer.</summary>
        public static byte[] Pack(IEnumerable<Item> items) {
            // A null sequence packs as an empty list. The game objects are serialized, not the
            // wrappers.
            var contents = (items ?? Enumerable.Empty<Item>()).Select(i => i.Game).ToList();
            // The serializer used here works on files, so the bytes pass through a temporary file
            // that is deleted in finally; a failed delete is ignored.
            var scratch = Path.GetTempFileName();
            try {
                CompressedSerializer.SerializeToBinaryFileCompressed(scratch, contents, SaveGameSerializerBinder.Instance, NameEncodeStrategyEnum.FULL, true);
                return File.ReadAllBytes(scratch);
            } finally { try { File.Delete(scratch); } catch { } }
        }
        /// <summary>The other half of <see cref="Pack"/>: the items back, ready to hand to a character's bag.</summary>
        public static IList<Item> Unpack(byte[] bytes) {
            var scratch = Path.GetTempFileName();
            try {
                File.WriteAllBytes(scratch, bytes);
                // A null result gives an empty list. Each restored stack is a new object with no
                // identity link to the stacks that were packed.
                var contents = CompressedSerializer.DeserializeFromBinaryFileCompressed<List<Content>>(scratch, SaveGameSerializerBinder.Instance, true);
                return contents == null ? new List<Item>() : contents.Select(i => new Item(i)).ToList();
            } finally { try { File.Delete(scratch); } catch { } }
        }
    }
}
