/*
 * Lets mods change item definitions the game loads by path, define new items made from a base
 * item, and adjust item tooltips. Install hooks a prefix and a postfix onto the game's loader. The
 * prefix builds defined items from their base, and the postfix runs every edit registered for the
 * loaded path. Edit also applies a new edit at once to definitions already in the loader's cache,
 * so an edit added late still reaches them. Paths are compared after Norm and without case in the
 * edit table, the defined table and the cache scan alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    internal static class ItemHooks
    {
        /// <summary>
        /// Edits per normalized path, kept in the order they were added; Loaded runs them in that
        /// order, so a later edit sees an earlier one's result.
        /// </summary>
        private static readonly Dictionary<string, List<ItemEdit>> edits = new Dictionary<string, List<ItemEdit>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps a defined item path to its normalized base path and to the action that stamps the
        /// code and then runs the mod's edit.
        /// </summary>
        internal static readonly Dictionary<string, KeyValuePair<string, Action<ItemDefinition>>> Defined = new Dictionary<string, KeyValuePair<string, Action<ItemDefinition>>>(StringComparer.OrdinalIgnoreCase);
        internal static readonly Hook<Action<ItemTooltip>> Tooltips = new Hook<Action<ItemTooltip>>("Items.EditTooltip");
        /// <summary>
        /// The first static non-public field of ez2 whose type is an IDictionary, read by Cached;
        /// if no field matches it is null and Cached yields nothing.
        /// </summary>
        private static readonly FieldInfo CacheField = typeof(ez2).GetFields(BindingFlags.Static | BindingFlags.NonPublic).FirstOrDefault(f => typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType));
        /// <summary>
        /// Per thread, set while Load builds a defined item, so the nested base load passes through
        /// Load untouched and gets no edits in Loaded.
        /// </summary>
        [ThreadStatic] private static bool inside;
        private sealed class ItemEdit { public string Mod; public Action<ItemDefinition> Edit; }

        internal static void Install(Harmony harmony)
        {
            HarmonyMethod Patch(string n) => new HarmonyMethod(typeof(ItemHooks).GetMethod(n, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic));
            // Load runs as the prefix and Loaded as the postfix of the overload taking a string
            // and a bool.
            harmony.Patch(typeof(ez2).GetMethod("b", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(string), typeof(bool) }, null),
                Patch("Load"), Patch("Loaded"));
            harmony.Patch(typeof(cq4).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).First(x => x.Name == "a" && x.ReturnType == typeof(ecs) && x.GetParameters().Length == 9),
                postfix: Patch("Tooltip"));
        }

        /// <summary>
        /// Null becomes empty, forward slashes become backslashes and leading or trailing
        /// backslashes drop, so "weapons/knife/" and "weapons\knife" give the same key.
        /// </summary>
        private static string Norm(string p) => (p ?? string.Empty).Replace('/', '\\').Trim('\\');

        internal static void Forget(string mod)
        {
            // Lists emptied this way stay in the table; a path with no edits left simply runs
            // nothing.
            foreach (var list in edits.Values)
                list.RemoveAll(e => e.Mod == mod);
        }

        internal static void Edit(string mod, string path, Action<ItemDefinition> edit)
        {
            if (!edits.TryGetValue(Norm(path), out var list)) edits[Norm(path)] = list = new List<ItemEdit>();
            list.Add(new ItemEdit { Mod = mod, Edit = edit });
            // While this mod is reloading, the edit is only recorded and cached definitions are
            // not edited again.
            if (ModScope.Reloading == mod) return;
            // A definition already in the cache won't pass through Loaded again, so the edit is
            // applied to it here.
            foreach (var d in Cached(path)) Apply(mod, edit, d, path);
        }

        /// <summary>Created at load from a base, then edited through the same path -- a referenced id resolves to this once the mod is live.</summary>
        internal static string Define(string mod, string id, string basePath, Action<ItemDefinition> edit)
        {
            ModScope.Leaves(mod, "items");
            var path = ModIds.ItemPath(mod, id);
            var code = ModIds.ItemCode(mod, id);
            Defined[path] = new KeyValuePair<string, Action<ItemDefinition>>(Norm(basePath), d =>
            {
                // Code is set before the mod's edit runs, so the edit can still change it.
                d.Code = code;
                edit?.Invoke(d);
            });
            return path;
        }

        private static void Apply(string mod, Action<ItemDefinition> edit, bk3 d, string path)
        {
            // A throwing edit is reported against its mod, and the caller goes on to the remaining
            // edits.
            try { edit(new ItemDefinition(d)); }
            catch (Exception e) { ModErrors.Report(mod, "item definition " + path, e, true); }
        }

        private static IEnumerable<bk3> Cached(string path)
        {
            var cache = CacheField?.GetValue(null) as System.Collections.IDictionary;
            if (cache == null) yield break;
            foreach (System.Collections.DictionaryEntry e in cache)
                if (string.Equals(Norm(e.Key as string), Norm(path), StringComparison.OrdinalIgnoreCase) && e.Value is bk3 d)
                    yield return d;
        }

        private static bool Load(string __0, ref bk3 __result)
        {
            // Only a defined path is taken over; any other load runs the game's own loader.
            if (__0 == null || !Defined.TryGetValue(Norm(__0), out var def)) return true;
            if (inside) return true;
            inside = true;
            try
            {
                var base_ = ez2.b(def.Key, false);
                // Without a base, the original loader runs for the defined path.
                if (base_ == null) { Log.Write("items: " + __0 + ": no base item " + def.Key); return true; }
                // A copy of the base, edited as a defined one.
                var d = base_.tw();
                def.Value(new ItemDefinition(d));
                // Returning false skips the original and hands back d; Harmony still runs Loaded
                // afterwards with inside cleared, so edits registered under the defined path apply
                // to it too.
                __result = d;
                return false;
            }
            catch (Exception e) { Log.Warn("items: " + __0 + ": " + e.Message); return true; }
            finally { inside = false; }
        }

        private static void Loaded(string __0, bk3 __result)
        {
            try
            {
                // No edits run when nothing loaded, when the path has none, or when this is the
                // base load that Load asked for.
                if (__result == null || __0 == null || inside || !edits.TryGetValue(Norm(__0), out var list)) return;
                foreach (var e in list)
                    Apply(e.Mod, e.Edit, __result, __0);
            }
            catch (Exception e) { PatchGuard.Failed("ItemDefinitions.Loaded", e); }
        }

        private static void Tooltip(coh __0, eg __5, ecs __result)
        {
            try
            {
                // Nothing is built when no mod has a tooltip handler.
                if (!Tooltips.Any || __0 == null || __result == null) return;
                // A non-null fifth argument marks the tooltip as shown in trade.
                var tip = new ItemTooltip { Game = __result, Item = new Item(__0), InTrade = __5 != null };
                Tooltips.Run(h => h(tip));
            }
            catch (Exception e) { PatchGuard.Failed("ItemDefinitions.Tooltip", e); }
        }
    }
}
