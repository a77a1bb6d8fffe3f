/*
 * Raises inventory events in two ways. A postfix on dcw.f(coh) raises ItemRemoved at once, while
 * Tick compares stack counts between calls and raises StackChanged. Only the bags of the player
 * and of party members are considered. Handlers for a non-player member run inside Party.As for
 * that member. Install throws MissingMethodException when the patched method cannot be found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks;

namespace UnderRailWorks.Internal {
    internal static class InventoryEventHooks {
        // The tick diffs every bag it knows about: a count that differs between two ticks
        // is a change.
        static Dictionary<coh, int> last;
        static void Removed(dcw __instance, coh __0) {
            try {
                // Items whose agg() is zero or less, and removals while Saves.QuietItems is set,
                // raise nothing.
                if (!Inventory.ItemRemoved.Any || __0 == null || __0.agg() <= 0 || Saves.QuietItems) return;
                var owner = OwnerOf(__instance);
                if (owner == null) return;
                var e = new ItemRemove { Item = new Item(__0), Character = owner };
                if (owner.IsPlayer) Inventory.ItemRemoved.Run(h => h(e));
                else Party.As(owner, () => Inventory.ItemRemoved.Run(h => h(e)));
            } catch (Exception e) { PatchGuard.Failed("InventoryEventHooks.Removed", e); }
        }

        // A bag does not name its owner, so it is matched against the inventories of the
        // player and the other party members.
        static Character OwnerOf(dcw bag) {
            var player = World.Player;
            // The player's bag is checked first, and the object casts make both comparisons by
            // reference.
            if (player != null && player.HasStats && (object)player.GameData.m() == (object)bag) return player;
            return Party.Members.FirstOrDefault(c => !c.IsPlayer && c.HasStats && (object)c.GameData.m() == (object)bag);
        }

        internal static void Tick() {
            if (!Inventory.StackChanged.Any) { last = null; return; }
            var now = new Dictionary<coh, int>();
            var changes = new List<StackChange>();
            var bags = new List<Character>();
            var player = World.Player;
            if (player != null && player.HasStats) bags.Add(player);
            foreach (var c in Party.Members) if (!c.IsPlayer && c.HasStats) bags.Add(c);
            foreach (var c in bags)
                foreach (var item in c.GameData.m().z2()) {
                    // An item found in two bags is counted once, under the first bag visited.
                    if (item == null || now.ContainsKey(item)) continue;
                    now[item] = item.agg();
                    // Only items present in both polls are compared. A count going from 5 to 3
                    // yields Before 5 and After 3, while items that appear or vanish yield nothing
                    // here.
                    if (last != null && last.TryGetValue(item, out var before) && before != item.agg())
                        changes.Add(new StackChange { Item = new Item(item), Character = c, Before = before, After = item.agg() });
                }
            // The baseline is stored before handlers run, so counts they change show up on the
            // next Tick.
            last = now;
            foreach (var change in changes) {
                var st = change;
                if (st.Character.IsPlayer) Inventory.StackChanged.Run(h => h(st));
                else Party.As(st.Character, () => Inventory.StackChanged.Run(h => h(st)));
            }
        }

        internal static void Install(HarmonyLib.Harmony harmony) {
            var removed = typeof(dcw).GetMethod("f",
                BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(coh) }, null);
            if (removed == null) throw new MissingMethodException("dcw.f(coh)");
            harmony.Patch(removed, null, new HarmonyMethod(typeof(InventoryEventHooks).GetMethod("Removed",
                BindingFlags.Static | BindingFlags.NonPublic)));
        }
    }
}
