/*
 * Lets mods move, split and rearrange a character's items, and refuse the player's own moves and
 * splits. Places are strings: "bag", "bag:" plus KeyOf, or "slot:" plus a cell index, found by
 * walking an equip window built for the character. Building that window disturbs the character's
 * sheet, so MoveAs and Places take a Handlers snapshot first and write those fields back.
 * ItemMoveHooks turns the game's own endpoints into the same strings through PlaceOf, fires Moving
 * or Splitting, and gives false back to the game when a handler cancels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>An item about to move from one place to another -- another container, the unequip window, and back. Cancel to leave it.</summary>
    public sealed class ItemMove : Cancellable
    {
        /// <summary>
        /// Only this assembly creates moves, so From and To always come from PlaceOf.
        /// </summary>
        internal ItemMove() { }
        /// <summary>Whose it is.</summary>
        public Character Character { get; internal set; }
        /// <summary>The item.</summary>
        public Item Item { get; internal set; }
        /// <summary>Where it is now: <c>bag</c>, <c>slot:0</c> (the equip window), <c>bag:&lt;code&gt;|&lt;value&gt;|&lt;stacks&gt;</c>.</summary>
        public string From { get; internal set; }
        /// <summary>Where it's going -- the same forms as <see cref="From"/>.</summary>
        public string To { get; internal set; }
    }

    /// <summary>A stack about to be split, from the bag screen.</summary>
    public sealed class ItemSplit : Cancellable
    {
        /// <summary>
        /// Created only by the split hook, with the current player as Character.
        /// </summary>
        internal ItemSplit() { }
        /// <summary>Whose it is.</summary>
        public Character Character { get; internal set; }
        /// <summary>The item taken from.</summary>
        public Item Item { get; internal set; }
        /// <summary>Where from -- <c>bag:&lt;code&gt;|&lt;value&gt;|&lt;stacks&gt;</c>, the same form <see cref="ItemMove.From"/> has.</summary>
        public string From { get; internal set; }
        /// <summary>How many the new stack gets.</summary>
        public int Stacks { get; internal set; }
    }

    /// <summary>
    /// Moving items between a character's places -- the equip window's cells and the bag -- as that window would.
    /// <see cref="MoveAs"/> builds the window for who's asking, binds them as the player for the transfer, and
    /// puts everything it touched back afterwards.
    /// </summary>
    public static class ItemMoves
    {
        /// <summary>Fires before a player transfer. Cancel to refuse it; whatever the move does then, it's from <see cref="ItemMove.From"/> to <see cref="ItemMove.To"/>.</summary>
        public static readonly Hook<Action<ItemMove>> Moving = new Hook<Action<ItemMove>>("ItemMoves.Moving");

        /// <summary>
        /// Looked up once; MoveAs uses this method's result as the move's source, which must be an
        /// ebk.
        /// </summary>
        private static readonly MethodInfo Yh = typeof(cqy).GetMethod("yh", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// MoveAs uses its result as the target endpoint when the place is a cell.
        /// </summary>
        private static readonly MethodInfo Anr = typeof(cqy).GetMethod("anr", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// Called with the item on the target cell; only a boxed true lets MoveAs go on.
        /// </summary>
        private static readonly MethodInfo Anq = typeof(cqy).GetMethod("anq", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(coh) }, null);
        private const BindingFlags Inst = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        /// <summary>Which item a place reference names -- for <see cref="ItemMove.Item"/>.</summary>
        public static string KeyOf(Item i) => i == null ? string.Empty : i.Code + "|" + i.Value + "|" + i.Stacks;

        /// <summary>
        /// Move <paramref name="from"/>'s item to <paramref name="to"/>, as if it were their window that did it.
        /// <c>bag</c>, <c>slot:&lt;n&gt;</c> (the equip window's cells, in order) or <c>bag:&lt;key&gt;</c>; empty the
        /// place to unequip.
        /// </summary>
        public static string MoveAs(Character who, string from, string to)
        {
            // Returns null on success and a short reason otherwise, so every early return is a
            // message the caller can show.
            if (Simulation.Refuses("ItemMoves.MoveAs")) return "not in a copy";
            var ch = who?.Entity as c5x;
            var sheet = ch?.GetAspect<amc>()?.aa() as au2;
            var store = bpo.GetService<cnk>()?.aqu();
            if (sheet == null || store == null) return "no such character";
            // Taken before the window is built, so it records the sheet as it was.
            var rewind = new Handlers(sheet);
            var window = new evh(sheet);
            // The currently bound sheet, which finally puts back whatever happens.
            var player = store.v();
            try
            {
                var cells = Cells(window);
                // Two stacks with the same code, value and count share a key; the first matching
                // bag cell is used.
                if (!Source(cells, from, out var src, out var item)) return "that isn't there any more";
                var target = Target(window, cells, to);
                if (target == null) return "no such place";
                // Undoes what building the window changed before the move runs. Restore works only
                // once, so the call in finally does nothing after this and the move's own changes
                // stay. An early return above leaves the rewind to finally.
                rewind.Restore();
                // Binds the requested sheet so that the transfer acts on this character.
                store.a(sheet);
                // The target cell must accept the item before the source is asked; a target that
                // isn't a cqy skips this check.
                if (target is cqy cell && !Equals(Anq.Invoke(cell, new object[] { item }), true)) return "it doesn't go there";
                if (src is bxd c && !c.aoz(item)) return "it can't be taken from there";
                // A false result from the game gives "not now", and nothing has moved.
                return c69.a((ebk)src, (ebk)target, item, false) ? null : "not now";
            }
            catch (Exception e) { Log.Warn("moves: " + (e.InnerException ?? e).Message); return "failed"; }
            finally { store.a(player); rewind.Restore(); }
        }

        /// <summary>
        /// Split <paramref name="from"/>'s stack into a new stack of the same kind of <paramref name="stacks"/> --
        /// the game's own split, the bag screen's, with the character's bag bound for it.
        /// </summary>
        public static string SplitAs(Character who, string from, int stacks)
        {
            // Works on the sheet's store directly, with no window, no rebinding and no Splitting
            // hook.
            if (Simulation.Refuses("ItemMoves.SplitAs")) return "not in a copy";
            var ch = who?.Entity as c5x;
            var sheet = ch?.GetAspect<amc>()?.aa();
            // Only bag stacks can be split, and the key after "bag:" must still match an item in
            // the store.
            if (sheet == null || from == null || !from.StartsWith("bag:")) return "no such place";
            var item = sheet.m().z2().FirstOrDefault(i => KeyOf(new Item(i)) == from.Substring(4));
            if (item == null) return "that isn't there any more";
            // The new stack needs at least one and the old one must keep at least one, so a stack
            // of 5 can split 1 to 4.
            if (stacks <= 0 || stacks >= item.agg()) return "can't split that many";
            var made = item.fy();
            // Trace for 5 split by 2: made is set to 2 and item drops to 5 - 2 = 3, so the total
            // stays 5.
            made.agh(stacks);
            item.agh(item.agg() - stacks);
            made.a(true);
            made.b(true);
            // The new stack joins the store as a separate entry.
            sheet.m().z3(made, false);
            return null;
        }

        /// <summary>
        /// Everywhere items live for a character: the equip window's cells (<c>slot:&lt;n&gt;</c>, in cell order --
        /// position 0 is the weapon) and the bag (<c>bag:&lt;key&gt;</c> per stack).
        /// </summary>
        public static IList<KeyValuePair<string, Item>> Places(Character who)
        {
            // Stays empty when the character has no au2 sheet.
            var r = new List<KeyValuePair<string, Item>>();
            var ch = who?.Entity as c5x;
            var sheet = ch?.GetAspect<amc>()?.aa() as au2;
            if (sheet == null) return r;
            // The window's changes are rewound in finally, so listing leaves the sheet as it was.
            var rewind = new Handlers(sheet);
            var window = new evh(sheet);
            try
            {
                var cells = Cells(window);
                var slots = Slots(cells);
                // Slot names carry bk() after a space for reading; SlotNumber stops at the space,
                // so these strings work as MoveAs places unchanged.
                for (int i = 0; i < slots.Count; i++)
                    r.Add(new KeyValuePair<string, Item>("slot:" + i + " " + slots[i].bk(),
                        slots[i].x6() == null ? null : new Item(slots[i].x6())));
                // Empty bag cells are left out, and stacks with equal keys give equal place
                // strings.
                foreach (var c in cells.OfType<dkk>().Where(c => c.x6() != null))
                    r.Add(new KeyValuePair<string, Item>("bag:" + KeyOf(new Item(c.x6())), new Item(c.x6())));
            }
            finally { rewind.Restore(); }
            return r;
        }

        /// <summary>
        /// Rearrange the character's items in place -- <paramref name="bag"/> is the bag after (matching stacks stay
        /// where they are, the rest take the places of the ones removed or go last), and <paramref name="slots"/> maps
        /// a cell index to its item (null or missing empties it). Nothing goes anywhere, nothing's rewound.
        /// </summary>
        public static bool SetPlaces(Character who, IList<Item> bag, IDictionary<int, Item> slots)
        {
            // Returns false when refused or on any failure, and true once both slots and bag are
            // set.
            if (Simulation.Refuses("ItemMoves.SetPlaces")) return false;
            var ch = who?.Entity as c5x;
            var sheet = ch?.GetAspect<amc>()?.aa() as au2;
            if (sheet == null) return false;
            var rewind = new Handlers(sheet);
            var window = new evh(sheet);
            List<cqy> cells;
            // Cells come from a window whose changes are rewound at once; afterwards they are used
            // only to reach their item slots.
            try { cells = Slots(Cells(window)); }
            finally { rewind.Restore(); }
            try
            {
                for (int i = 0; i < cells.Count; i++)
                {
                    // A missing index leaves want null, which empties the slot.
                    slots.TryGetValue(i, out var want);
                    var slot = SlotOf(cells[i]);
                    // Cells with no FreeItemSlotControl slot behind them are skipped.
                    if (slot == null) continue;
                    var item = slot.GetType().GetProperty("Item");
                    var had = item.GetValue(slot, null) as coh;
                    if (had == null && want == null) continue;
                    // The same key means the same item here, so the slot is not rewritten.
                    if (had != null && want != null && KeyOf(new Item(had)) == KeyOf(want)) continue;
                    // Slots are set before the bag is touched, so a failure in the bag part leaves
                    // these slot changes in place.
                    item.SetValue(slot, want == null ? null : want.Game, null);
                }
                var store = ((efk)sheet).m();
                var goal = bag.ToList();
                var stored = store.z2().ToList();
                var keep = new bool[stored.Count];
                for (int i = 0; i < stored.Count; i++)
                {
                    var key = KeyOf(new Item(stored[i]));
                    var match = goal.FirstOrDefault(x => KeyOf(x) == key);
                    if (match != null) { goal.Remove(match); keep[i] = true; }
                }
                // at is the store position of the next entry; left counts the goal entries placed
                // so far.
                int at = 0, left = 0;
                for (int i = 0; i < stored.Count; i++)
                {
                    if (keep[i]) { at++; continue; }
                    // Trace for stored A,B,C and goal A,C,D: A and C are kept, B is removed and D
                    // goes in at index 1, giving A,D,C.
                    store.z5(stored[i]);
                    if (left < goal.Count) store.z4(at++, goal[left++].Game);
                }
                // Goal entries beyond the number of removed stacks are added at the end.
                for (; left < goal.Count; left++) store.z3(goal[left].Game, false);
                ((efk)sheet).bl();
                return true;
            }
            catch (Exception e) { Log.Warn("moves: setting places: " + (e.InnerException ?? e).Message); return false; }
        }

        /// <summary>
        /// The item slot behind a TV equip cell -- the equip window's cells are <c>FreeItemSlotControl&lt;ItemSlot&lt;def&gt;&gt;</c>
        /// and the slot reads and puts its item through <c>Item</c>.
        /// </summary>
        private static object SlotOf(cqy cell)
        {
            // Walks base types until one is built from FreeItemSlotControl<>; returns null when
            // none is.
            for (var t = cell.GetType(); t != null; t = t.BaseType)
            {
                if (!t.IsGenericType || t.GetGenericTypeDefinition() != typeof(TimelapseVertigo.UI.Controls.FreeItemSlotControl<>)) continue;
                // Only fields declared at that generic level are searched, and the first
                // ItemSlot<> field is the slot.
                var f = t.GetFields(Inst | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.FieldType.IsGenericType && x.FieldType.GetGenericTypeDefinition() == typeof(TimelapseVertigo.Rules.Items.ItemSlot<>));
                return f?.GetValue(cell);
            }
            return null;
        }

        private static List<cqy> Cells(euz window)
        {
            var r = new List<cqy>();
            // Every cqy in the window, a parent before its children, so indices follow tree order.
            Walk(window, r);
            return r;
        }

        private static void Walk(euz c, List<cqy> into)
        {
            if (c is cqy cell) into.Add(cell);
            // Recurses through al() of each control, so a cell's own children are walked too.
            foreach (var child in c.al()) Walk(child, into);
        }

        private static List<cqy> Slots(List<cqy> cells)
        {
            // dkk cells hold the bag; every other cell is an equip cell, and its index in this
            // list is its slot number.
            return cells.Where(c => !(c is dkk)).ToList();
        }

        private static bool SlotNumber(string place, out int n)
        {
            // Expects place to start with "slot:"; "slot:3 Armor" reads as 3, and a part that
            // isn't a number returns false.
            var rest = place.Substring(5);
            int sp = rest.IndexOf(' ');
            return int.TryParse(sp < 0 ? rest : rest.Substring(0, sp), out n);
        }

        private static bool Source(List<cqy> cells, string place, out object src, out coh item)
        {
            src = null; item = null;
            cqy cell = null;
            if (place.StartsWith("bag:"))
                cell = cells.OfType<dkk>().FirstOrDefault(c => c.x6() != null && KeyOf(new Item(c.x6())) == place.Substring(4));
            else if (place.StartsWith("slot:"))
            {
                var slots = Slots(cells);
                if (SlotNumber(place, out var n) && n >= 0 && n < slots.Count) cell = slots[n];
            }
            // An empty cell is not a source.
            if (cell == null || cell.x6() == null) return false;
            item = cell.x6();
            src = Yh.Invoke(cell, null);
            // Also false when the cell's source endpoint isn't an ebk, since the transfer needs
            // one.
            return src is ebk;
        }

        /// <summary>The place itself for <c>bag</c>, the cell behind it for the rest (their control has to be dressed too).</summary>
        private static object Target(euz window, List<cqy> cells, string place)
        {
            // The bag view is reached from the first bag cell that has a b3w along its ag() chain;
            // null if none has.
            if (place == "bag") return cells.OfType<dkk>().Select(FindBagView).FirstOrDefault(b => b != null);
            cqy cell = null;
            if (place.StartsWith("bag:"))
                cell = cells.OfType<dkk>().FirstOrDefault(c => c.x6() != null && KeyOf(new Item(c.x6())) == place.Substring(4));
            else if (place.StartsWith("slot:"))
            {
                var slots = Slots(cells);
                if (SlotNumber(place, out var n) && n >= 0 && n < slots.Count) cell = slots[n];
            }
            // A cell place gives Anr's result, and a place that names nothing gives null.
            return cell == null ? null : Anr.Invoke(cell, null);
        }

        private static b3w FindBagView(euz c)
        {
            while (c != null && !(c is b3w)) c = c.ag();
            // Follows ag() from c and stops at the first b3w, or gives null if the chain ends
            // first.
            return c as b3w;
        }

        /// <summary>The place an endpoint of the game's own was touching, in the same vocabulary -- or null not to say.</summary>
        internal static string PlaceOf(ebk e)
        {
            // Null means the hooks report nothing, and their callers then let the game go ahead
            // without asking.
            if (e == null) return null;
            // A bag drag source is named by its stack's key, but only inside an evh window, so
            // other containers are not reported.
            if (BagSource != null && BagSource.IsInstanceOfType(e))
            {
                var cell = SourceCell.GetValue(e) as dkk;
                return cell == null || cell.x6() == null ? null : InWindow(cell) ? "bag:" + KeyOf(new Item(cell.x6())) : null;
            }
            // For a bag drop target, an empty cell stands for the bag itself.
            if (BagTarget != null && BagTarget.IsInstanceOfType(e))
            {
                var cell = TargetCell.GetValue(e) as dkk;
                if (cell == null || !InWindow(cell)) return null;
                return cell.x6() == null ? "bag" : "bag:" + KeyOf(new Item(cell.x6()));
            }
            if (e is b3w bag) return InWindow(bag) ? "bag" : null;
            // Rebuilds the window's cell list on every call to find the slot index; the string has
            // no bk() suffix, unlike Places.
            if (e is cqy equip && !(equip is dkk))
            {
                var w = WindowOf(equip);
                if (w == null) return null;
                var i = Slots(Cells(w)).IndexOf(equip);
                return i < 0 ? null : "slot:" + i;
            }
            return null;
        }

        private static evh WindowOf(euz c)
        {
            while (c != null && !(c is evh)) c = c.ag();
            // Same ag() walk as FindBagView, stopping at an evh.
            return c as evh;
        }

        private static bool InWindow(euz c) => WindowOf(c) != null;

        /// <summary>
        /// Nested types of dkk found by name; if one is missing, its branch in PlaceOf is skipped.
        /// </summary>
        private static readonly Type BagSource = typeof(dkk).GetNestedType("b", BindingFlags.NonPublic);
        private static readonly Type BagTarget = typeof(dkk).GetNestedType("a", BindingFlags.NonPublic);
        /// <summary>
        /// These read BagSource and BagTarget, so they must stay below them, because static fields
        /// initialise in text order.
        /// </summary>
        private static readonly FieldInfo SourceCell = BagSource == null ? null : BagSource.GetFields(Inst).FirstOrDefault(f => f.FieldType == typeof(dkk));
        private static readonly FieldInfo TargetCell = BagTarget == null ? null : BagTarget.GetFields(Inst).FirstOrDefault(f => f.FieldType == typeof(dkk));

        /// <summary>
        /// Fired by the bag's split confirm; cancelling keeps the stack whole.
        /// </summary>
        public static readonly Hook<Action<ItemSplit>> Splitting = new Hook<Action<ItemSplit>>("ItemMoves.Splitting");

        /// <summary>The field values of a character sheet and what it holds, a few levels down, to put back afterwards.</summary>
        private sealed class Handlers
        {
            /// <summary>
            /// Set by the first Restore, so later calls do nothing.
            /// </summary>
            private bool restored;

            /// <summary>
            /// Records the sheet and what it holds, up to three levels below it.
            /// </summary>
            internal Handlers(au2 sheet) { Note(sheet, 3); }

            private readonly List<KeyValuePair<KeyValuePair<object, FieldInfo>, object>> kept =
                new List<KeyValuePair<KeyValuePair<object, FieldInfo>, object>>();
            /// <summary>
            /// Compares by reference, so each object is recorded once even if its Equals says
            /// otherwise, and cycles end.
            /// </summary>
            private readonly HashSet<object> seen = new HashSet<object>(ReferenceComparer.Instance);

            // Followed further: the game's own objects and the things they hand around, item slots, arrays and
            // generic collections (their values, items aside).
            private void Note(object o, int depth)
            {
                // A depth below zero stops the walk, and an object already seen isn't recorded
                // twice.
                if (o == null || depth < 0 || !seen.Add(o)) return;
                for (Type t = o.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        // Every field is recorded, whatever its type, before the code decides
                        // whether to follow it.
                        kept.Add(new KeyValuePair<KeyValuePair<object, FieldInfo>, object>(new KeyValuePair<object, FieldInfo>(o, f), f.GetValue(o)));
                        // Delegates, value types and strings are never followed; at depth 0 only
                        // the object's own fields are recorded.
                        if (typeof(Delegate).IsAssignableFrom(f.FieldType) || depth == 0 || f.FieldType.IsValueType || f.FieldType == typeof(string)) continue;
                        var ft = f.FieldType.FullName ?? string.Empty;
                        // Only dbi, acd, ItemSlot, array and generic fields are followed any
                        // further.
                        if (!typeof(dbi).IsAssignableFrom(f.FieldType) && f.FieldType != typeof(acd) && !ft.Contains("ItemSlot") && !f.FieldType.IsArray && !f.FieldType.IsGenericType) continue;
                        var v = f.GetValue(o);
                        // A collection itself isn't recorded, only the objects it holds, so added
                        // or removed entries stay as they are; coh items are never followed, and
                        // dictionary entries are followed through their Value.
                        if (v is System.Collections.IEnumerable en && !(v is dbi))
                            foreach (var x in en)
                            {
                                if (x == null) continue;
                                var y = x.GetType().IsGenericType && x.GetType().GetGenericTypeDefinition() == typeof(KeyValuePair<,>)
                                    ? x.GetType().GetProperty("Value").GetValue(x, null) : x;
                                if (y != null && !(y is coh)) Note(y, depth - 1);
                            }
                        else Note(v, depth - 1);
                    }
            }

            internal void Restore()
            {
                if (restored) return;
                restored = true;
                // Writes values back in recorded order; a field that fails to set is skipped and
                // the rest still go back.
                foreach (var kv in kept) { try { kv.Key.Value.SetValue(kv.Key.Key, kv.Value); } catch { } }
            }
        }

        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            /// <summary>
            /// Hides the static object.Equals and implements the interface with reference identity.
            /// </summary>
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            /// <summary>
            /// Identity hash that matches Equals, even for types that override GetHashCode.
            /// </summary>
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}

namespace UnderRailWorks.Internal
{
    internal static class ItemMoveHooks
    {
        internal static void Install(Harmony h)
        {
            // The instance method a(object, EventArgs) on dkk, patched with Split as its prefix.
            var split = typeof(dkk).GetMethod("a", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(object), typeof(System.EventArgs) }, null);
            if (split != null)
                h.Patch(split, new HarmonyMethod(typeof(ItemMoveHooks).GetMethod("Split", BindingFlags.Static | BindingFlags.NonPublic)));
            else Log.Write("moves: no split handler found");
        }

        /// <summary>The bag's split confirm -- unless a mod takes it over, the game's own does. Backs out with false.</summary>
        private static bool Split(dkk __instance, object __0)
        {
            try
            {
                var arg = __0 as tg;
                var item = __instance.x6();
                // The game's own split runs without asking when no handler listens, the cell is
                // empty, the argument isn't a tg, or there is no player.
                if (arg == null || item == null || !ItemMoves.Splitting.Any || World.Player == null) return true;
                var place = ItemMoves.PlaceOf(Bag(__instance));
                // Outside an evh window the hook doesn't fire.
                if (place == null) return true;
                // Stacks comes from the event argument and is the count the new stack would get.
                var ev = new ItemSplit { Character = World.Player, Item = new Item(item), From = "bag:" + ItemMoves.KeyOf(new Item(item)), Stacks = arg.f() };
                ItemMoves.Splitting.Run(h => h(ev));
                // A cancelled split returns false, which skips the game's handler; any exception
                // lets it run.
                return !ev.Cancelled;
            }
            catch (Exception e) { Log.Warn("moves: split: " + e.Message); return true; }
        }

        private static b3w Bag(euz c)
        {
            while (c != null && !(c is b3w)) c = c.ag();
            // Same ag() walk as FindBagView.
            return c as b3w;
        }

        /// <summary>The game's own callback: false stops the move.</summary>
        internal static bool Allow(ebk from, ebk to, coh item)
        {
            // Moves are allowed unasked when no handler listens, there is no item or there is no
            // player.
            if (!ItemMoves.Moving.Any || item == null || World.Player == null) return true;
            var a = ItemMoves.PlaceOf(from);
            var b = ItemMoves.PlaceOf(to);
            // If either end can't be named, the move goes ahead without the hook.
            if (a == null || b == null) return true;
            var ev = new ItemMove { Character = World.Player, Item = new Item(item), From = a, To = b };
            ItemMoves.Moving.Run(h => h(ev));
            return !ev.Cancelled;
        }
    }
}
