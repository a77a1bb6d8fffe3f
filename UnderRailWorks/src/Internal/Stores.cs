/*
 * Harmony patches that feed the public Stores and Loot hooks. StoreHooks keeps mod shipments per
 * store id. As a postfix on the game's store lookup, it builds a StoreLoad and runs
 * Stores.Loading, with its own AddShipments first. LootHooks marks the roller whose mx is running
 * on the current thread, catches the matching c9y.c() result to run Loot.Rolling once, and clears
 * the mark when mx ends. Both register their built-in hook lazily through Use, so that hook exists
 * only once a mod has added a shipment or a rule.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// Hook into stores: after the game looks a store up by its id
    /// (<c>c8j.a(string)</c>) the <see cref="Stores.Loading"/> hooks run
    /// on it, and the registered shipments are added first.
    internal static class StoreHooks
    {
        private sealed class Entry
        {
            public string Mod, Path;
            public int Count;
            public bool Once;
        }

        /// <summary>
        /// Store ids are matched without regard to case, so entries for "Vendor" and "vendor" land
        /// in one list; each list keeps the order in which entries were added.
        /// </summary>
        private static readonly Dictionary<string, List<Entry>> entries =
            new Dictionary<string, List<Entry>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Set once AddShipments is registered, so repeated Add calls don't register it again.
        /// </summary>
        private static bool handling;

        internal static void Forget(string mod)
        {
            // Drops a mod's entries from every store; emptied lists stay in the dictionary.
            foreach (var list in entries.Values) list.RemoveAll(e => e.Mod == mod);
        }

        internal static void Add(string mod, string store, string path, int count, bool once)
        {
            // Registering first means a Loading hook exists before the store's next read; without
            // one, Read would return early.
            Use();
            List<Entry> list;
            if (!entries.TryGetValue(store, out list)) entries[store] = list = new List<Entry>();
            // The count is raised to at least one here as well as in StoreLoad.Add.
            list.Add(new Entry { Mod = mod, Path = path, Count = Math.Max(1, count), Once = once });
        }

        /// After the game looks up a store: runs the Stores.Loading hooks
        /// on the store it returns.
        private static void Read(string __0, p9 __result)
        {
            // __0 is the id passed to the lookup and __result is what it returned, bound by
            // Harmony through these names; with no Loading hooks, nothing is built.
            if (__result == null || __0 == null || !Stores.Loading.Any) return;
            try
            {
                // One StoreLoad serves every hook of this read, so later hooks see what earlier
                // ones put in the book.
                var load = new StoreLoad { Game = __result, Store = __0 };
                Stores.Loading.Run(h => h(load));
            }
            catch (Exception e)
            {
                // An exception escaping Run is logged and swallowed, so a failing hook doesn't
                // stop the game from reading the store.
                Log.Warn("stores: " + e.Message);
            }
        }

        /// The shipment's name: UnderRail Works' own, made of the mod and
        /// the item.
        internal static string ShipmentName(string mod, string path, bool once)
        {
            // Example: the path " Items/Knife " with once gives works:, then ModIds.Lower of the
            // mod, then :items\knife:once; trimming, backslashes and lower case give one name for
            // differently written paths of one item.
            return "works:" + ModIds.Lower(mod) + ":" + (path ?? string.Empty).Trim().Replace('/', '\\').ToLowerInvariant()
                + (once ? ":once" : string.Empty);
        }

        private static void AddShipments(StoreLoad r)
        {
            List<Entry> list;
            // Stores with no entries are left alone.
            if (!entries.TryGetValue(r.Store, out list)) return;
            // Iterates a copy, so changes to the entry list during the loop don't break
            // enumeration.
            foreach (var e in list.ToList())
            {
                try
                {
                    // Entries are added on every read of the store, not once per game; a null from
                    // Add means the path gave no item and is only logged.
                    if (r.Add(ShipmentName(e.Mod, e.Path, e.Once), e.Path, e.Count, e.Once) == null)
                        Log.Write("stores: " + e.Mod + ": no item " + e.Path);
                }
                catch (Exception ex)
                {
                    // One entry's exception is reported against its mod, and the loop goes on with
                    // the rest.
                    ModErrors.Report(e.Mod, "store " + r.Store, ex, true);
                }
            }
        }

        /// <summary>
        /// A postfix on the static lookup: Read runs after it with its argument and its result.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // c8j.a(string): the store with that id.
            harmony.Patch(typeof(c8j).GetMethod(
                    "a", BindingFlags.Public | BindingFlags.Static, null,
                    new[] { typeof(string) }, null),
                null, new HarmonyMethod(typeof(StoreHooks).GetMethod("Read", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        private static void Use()
        {
            // Registers AddShipments once, however many entries are added.
            if (handling) return;
            handling = true;
            Stores.Loading.Add("UnderRailWorks", AddShipments, HookOrder.First);
        }
    }

    /// Hook into loot rolls: while <c>ery.mx</c> runs, the list that
    /// <c>c9y.c()</c> rolls for it is handed to the Loot.Rolling hooks
    /// (the chance-based mod rules among them).
    internal static class LootHooks
    {
        /// <summary>
        /// One chance rule; Chance is used only when ChanceOf is null.
        /// </summary>
        internal sealed class Rule
        {
            public string Mod;
            public string Path;
            public Func<LootRoll, bool> Where;
            public double Chance;
            public Func<LootRoll, double> ChanceOf;
            public int Count;
        }

        /// <summary>
        /// Shared by all mods, in the order added; Loot.Add appends to it and Loot.Remove filters
        /// it.
        /// </summary>
        internal static readonly List<Rule> Rules = new List<Rule>();

        // The roller whose loot is being rolled on this thread; cleared
        // once its roll has been handed on.
        [ThreadStatic] private static ery rolling;
        /// <summary>
        /// Guards Use in the same way as the flag in StoreHooks.
        /// </summary>
        private static bool handling;

        internal static void Install(Harmony harmony)
        {
            // Patch methods are found by name, so renaming Before, After or Rolled breaks Install.
            // After goes in as the finalizer (the fifth Patch argument), so it runs even when mx
            // throws and the thread's mark never outlives the call.
            Func<string, HarmonyMethod> m = n => new HarmonyMethod(typeof(LootHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
            // ery.mx: rolls and gives the loot.
            harmony.Patch(typeof(ery).GetMethod(
                    "mx", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    Type.EmptyTypes, null),
                m("Before"), null, null, m("After"));
            // c9y.c(): the rolled list.
            harmony.Patch(typeof(c9y).GetMethod(
                    "c", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null),
                null, m("Rolled"));
        }

        private static void Before(ery __instance)
        {
            // A roller is marked only while some Rolling hook exists and its a() is false;
            // otherwise rolling is null and Rolled passes over every list.
            try { rolling = Loot.Rolling.Any && !__instance.a() ? __instance : null; }
            catch (Exception e) { PatchGuard.Failed("LootStores.Before", e); }
        }

        /// <summary>
        /// Runs however mx ends, so the next roll on this thread starts unmarked.
        /// </summary>
        private static void After() { rolling = null; }

        private static void Rolled(c9y __instance, List<bmd> __result)
        {
            // Lists rolled by any other c9y, or outside a marked mx, go through untouched.
            var d = rolling;
            if (d == null || __result == null || !object.ReferenceEquals(__instance, d.f())) return;
            // Cleared before the hooks run, so a second c9y.c() call within the same mx is not
            // handed on again.
            rolling = null;
            try
            {
                var character = d.a8();
                // Rolls whose roller has no a8() character are passed over.
                if (character == null) return;
                var life = character.GetAspect<amc>();
                var host = character.GetAspect<bim>() as c7j;
                // Character is set only when the amc aspect exists and its aa() is not null;
                // Container is set only when the bim aspect is a c7j. Either may be null, and
                // hooks must check.
                var roll = new LootRoll
                {
                    List = __result,
                    Character = life != null && life.aa() != null ? Character.Of(character) : null,
                    Container = host == null ? null : new Container(host),
                };
                // Every Rolling hook gets the same roll, with AddRules first.
                Loot.Rolling.Run(h => h(roll));
            }
            catch (Exception e)
            {
                Log.Warn("loot: " + e.Message);
            }
        }

        /// The chance-based mod rules: each matching rule adds its item
        /// with its chance, in the order added.
        private static void AddRules(LootRoll roll)
        {
            if (Rules.Count == 0) return;
            // Seeded from the roll object's identity hash XORed with the tick count, so draws
            // differ from roll to roll and are not repeatable.
            var rng = new Random(RuntimeHelpers.GetHashCode(roll) ^ Environment.TickCount);
            // Iterates a copy, so a rule that adds or removes rules while running doesn't break
            // the loop.
            foreach (var r in Rules.ToList())
            {
                var saved = ModScope.Current;
                // ModScope.Current names the rule's mod while its delegates run, and the finally
                // block puts the old value back even when the rule throws.
                ModScope.Current = r.Mod;
                try
                {
                    if (!r.Where(roll)) continue;
                    // Skipped when the draw is at or above the chance: with 0.3, a draw of 0.29
                    // adds the item and a draw of 0.3 or 0.7 doesn't.
                    if (rng.NextDouble() >= (r.ChanceOf != null ? r.ChanceOf(roll) : r.Chance)) continue;
                    // Count is raised to at least one so that roll.Add doesn't refuse it; false
                    // then only means the path gave no item.
                    if (!roll.Add(r.Path, Math.Max(1, r.Count), LootEquip.None))
                        Log.Write("loot: " + r.Mod + ": no item " + r.Path);
                    else
                        Log.Write("loot: " + r.Mod + " adds " + r.Path + " x" + r.Count + " to " +
                                  (roll.Character != null ? roll.Character.Name : "a container"));
                }
                catch (Exception e)
                {
                    // A throwing where, chance or add is reported against the rule's mod, and the
                    // other rules still run.
                    ModErrors.Report(r.Mod, "loot " + r.Path, e, true);
                }
                finally { ModScope.Current = saved; }
            }
        }

        internal static void Use()
        {
            if (handling) return;
            handling = true;
            Loot.Rolling.Add("UnderRailWorks", AddRules, HookOrder.First);
        }
    }
}
