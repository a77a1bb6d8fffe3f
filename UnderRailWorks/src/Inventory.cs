/*
 * Wraps a character's default bag so mods can put, remove, count, add by path, take by code and
 * move money. Every call resolves the character again through the owner delegate, so a character
 * that is gone makes Owner throw instead of acting on an old bag. Each changing call first asks
 * Simulation.Refuses with its own name, and on refusal returns null, false or 0 without touching
 * the bag. Counting and taking go through CodeOf, so they accept either an item code or a folder
 * path, while Add and AddMoney create content from a path. Three static hooks announce stacks
 * arriving, leaving and changing count in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bag = dbi;
using Content = coh;
using GameCharacter = efk;

namespace UnderRailWorks {
    /// <summary>A character's bag.</summary>
    /// <remarks>Holds a way to find the character, not its bag, and looks the character up on each use.</remarks>
    public sealed class Inventory {
        /// <summary>
        /// Keeps only the delegate and resolves nothing here, so building an inventory never needs
        /// the character to exist yet.
        /// </summary>
        internal Inventory(Func<GameCharacter> owner) {
            this.owner = owner;
        }

        internal GameCharacter Owner {
            get {
                // The delegate runs on every read, so two reads can return different objects if
                // the game replaces the character in between.
                var c = owner();
                if (c == null)
                    throw new InvalidOperationException("the character is gone");
                return c;
            }
        }

        // IsPlayer means the character is of the player's type.
        // IsThePlayer means THE player specifically, so the inventory-change banner fires only for him.
        bool IsPlayer => owner() is Player;
        /// <summary>
        /// Asks the player service for the party's own character instead of testing the type, so
        /// another Player-typed character never gets the banners. A missing service, party or
        /// character all give false.
        /// </summary>
        bool IsThePlayer {
            get {
                var character = owner();
                var p = GameHooks.GetService<PlayerService>();
                var party = p == null ? null : p.GetParty();
                return character != null && party != null && ReferenceEquals(character, party.GetCharacter());
            }
        }
        readonly Func<GameCharacter> owner;

        /// <summary>Puts the item in the bag: merged into a stack of the same code when <paramref name="merge"/> is set and the item stacks,
        /// else as a stack of its own. Returns whichever stack the item is now in.</summary>
        public Item Put(Item item, bool merge = true) {
            // A null item or a refused simulation returns null and leaves the bag unchanged. The
            // item always goes to the default bag of the owner resolved at this call.
            if (item == null || Simulation.Refuses("Inventory.Put")) return null;
            var placed = PutInto(Owner.DefaultInventory, item.Game, merge);
            // The result is a new wrapper around the game object, and it equals any other wrapper
            // of that same stack.
            return placed == null ? null : new Item(placed);
        }

        /// <summary>Puts the item into the given bag, merging as <see cref="Put"/> does. Returns the stack the item is now in.</summary>
        internal static Content PutInto(Bag bag, Content item, bool merge) {
            var def = item.Definition;
            // Merging is tried only with a definition, a non-empty item code and a stack size
            // above 1. For example, an item with stack size 1 takes the plain add below, and the
            // item itself is returned.
            var stackable = merge && def != null && !string.IsNullOrEmpty(def.ItemCode) && def.StackSize > 1;
            if (!stackable) { bag.Add(item, false); return item; }
            // Records each existing stack with its count before adding, because the game's Add
            // does not say where the item went; this record later shows which stack grew.
            var before = bag.Contents.Select(i => new KeyValuePair<Content, int>(i, i.Stacks)).ToList();
            bag.Add(item, true);
            var after = bag.Contents;
            // A stack counts as the merge target when its count rose and it is still in the bag.
            // With a stack of 3 and an incoming item of 2 merged into it, that stack now reads 5
            // and is returned.
            foreach (var kv in before)                              // which pre-existing stack grew
                if (kv.Key.Stacks > kv.Value && after.Any(i => ReferenceEquals(i, kv.Key)))
                    return kv.Key;
            // Otherwise returns the first stack that was not recorded before and has the same item
            // code, which is the item itself when it landed as a new stack; null when none
            // matches.
            return after.FirstOrDefault(i => !before.Any(kv => ReferenceEquals(kv.Key, i))   // the new stack if the item did not merge
                && i.Definition != null && i.Definition.ItemCode == def.ItemCode);
        }

        /// <summary>
        /// Removes this exact item from the bag. Returns true when it was there.
        /// </summary>
        public bool Remove(Item item) {
            if (item == null || Simulation.Refuses("Inventory.Remove")) return false;
            // Removal matches the exact game object, not the code, so another stack of the same
            // item is never removed in its place.
            return Owner.DefaultInventory.Remove(item.Game);
        }

        /// <summary>Everything the bag holds, one entry per stack. Hold on to one to remove it.</summary>
        public IList<Item> Items =>
            Owner.DefaultInventory.Contents.Select(i => new Item(i)).ToList();

        /// <summary>How many of the item the bag holds, summed over its stacks; <paramref name="includeGear"/> counts equipped gear too.</summary>
        public int Count(string item, bool includeGear = false) {
            var code = CodeOf(item);
            // int.MaxValue as the limit gathers every stack. An unknown code or null input counts
            // 0.
            return code == null ? 0 : Owner.GetStacks(code, int.MaxValue, includeGear).Sum(p => p.Stacks);
        }

        /// <summary>Whether the bag has at least <paramref name="stacks"/> of the item.</summary>
        public bool Has(string item, int stacks = 1, bool includeGear = false) => Count(item, includeGear) >= stacks;

        /// <summary>
        /// Adds <paramref name="stacks"/> of the item to the bag, merging into its own stack. The path is the item's path with a backslash for its folder
        /// (<c>currency\StygianCoin</c>). When the character is of the player's type the item arrives identified; when it is the player,
        /// <paramref name="notify"/> shows the "you received" banner. Returns false for an unknown path.
        /// </summary>
        public bool Add(string path, int stacks = 1, bool notify = true) {
            // A zero or negative count returns false before any content is created.
            if (stacks <= 0 || Simulation.Refuses("Inventory.Add")) return false;
            var item = Content.Create(path);
            if (item == null) {
                // Only after creation fails does it check whether the text looks like a code (a
                // dot and no backslash), to log a hint. The result is false either way.
                if (path != null && path.IndexOf('\\') < 0 && path.IndexOf('.') >= 0)
                    Internal.Log.Write("items: Inventory.Add(\"" + path + "\"): that looks like an item code; Add takes a path (\"currency\\\\StygianCoin\", not \"currency.sc\")");
                return false;
            }
            // The count is set on the fresh content before it enters the bag, so the merge sees
            // the full amount.
            item.SetStacks(stacks);
            // The identified and presented flags need only a Player-typed owner, while the banner
            // below needs the party's own character.
            if (IsPlayer) {
                item.Identified = true;
                item.Presented = true;
            }
            Owner.DefaultInventory.Add(item, true);
            if (IsThePlayer && notify) {
                Popups.Add(new AddedItemPopup(item));
            }
            return true;
        }

        /// <summary>Removes up to <paramref name="stacks"/> of the item and returns how many were removed,
        /// 0 for an unknown code or when none was taken. When the character is the player, <paramref name="notify"/> also
        /// shows the "you lost" banner.</summary>
        public int Take(string item, int stacks = 1, bool notify = true) {
            var code = CodeOf(item);
            // The code is resolved first, so a path is turned into a code. A null code, a
            // non-positive count or a refusal returns 0.
            if (code == null || stacks <= 0 || Simulation.Refuses("Inventory.Take")) return 0;
            var taken = Owner.Withdraw(code, stacks, true);
            // When nothing was withdrawn, the result is 0 and no banner is shown.
            if (taken == null) return 0;
            if (IsThePlayer && notify) Popups.Add(new LostItemPopup(taken));
            return taken.Stacks;
        }

        /// <summary>Accepts a code or a path (with a backslash or a slash), which is turned into its code; anything else passes as it is.</summary>
        static string CodeOf(string item) =>
            item == null ? null : item.IndexOf('\\') >= 0 || item.IndexOf('/') >= 0 ? UnderRailWorks.Items.Code(item.Replace('/', '\\')) : item;

        /// <summary>The money in the bag: its count of <c>currency.sc</c>.</summary>
        public int Money => Count("currency.sc");

        /// <summary>Gives the character money, adding <paramref name="amount"/> SC. Returns false when the add fails.</summary>
        public bool AddMoney(int amount, bool notify = true) => Add("currency\\StygianCoin", amount, notify);

        /// <summary>Takes money from the character. False when there is not enough or not all of it could be taken.</summary>
        public bool TakeMoney(int amount, bool notify = true) {
            // Checks the whole amount first, so a short purse loses nothing: with 40 held and 50
            // asked, it returns false without withdrawing. It then succeeds only if exactly the
            // asked amount came out.
            if (amount <= 0 || this.Money < amount) return false;
            return Take("currency.sc", amount, notify) == amount;
        }

        /// <summary>A stack reached an inventory. <b>@event</b></summary>
        public static readonly Hook<Action<ItemAdd>> ItemAdded = new Hook<Action<ItemAdd>>("Inventory.ItemAdded");

        /// <summary>A stack left an inventory. <b>@event</b></summary>
        public static readonly Hook<Action<ItemRemove>> ItemRemoved = new Hook<Action<ItemRemove>>("Inventory.ItemRemoved");

        /// <summary>A stack's count changed in place. <b>@event</b></summary>
        public static readonly Hook<Action<StackChange>> StackChanged = new Hook<Action<StackChange>>("Inventory.StackChanged");
    }
}
