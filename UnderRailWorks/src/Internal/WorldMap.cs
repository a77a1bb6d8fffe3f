/*
 * The world map's side of a mod leaving, and the hook that tells the mods' markers the world map
 * was loaded. ModWorldMap holds the merging of the mods' zones; AddedBy, its record of who added
 * which zone, loses a forgotten mod's zones, so Zones.OwnerOf no longer names it.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    internal static class WorldMap
    {
        internal static void Forget(string mod)
        {
            // Swapped whole, as ModWorldMap.Loaded does, so a reader never sees it half changed.
            ModWorldMap.AddedBy = ModWorldMap.AddedBy.Where(kv => !string.Equals(kv.Value, mod, StringComparison.OrdinalIgnoreCase))
                .ToDictionary(kv => kv.Key, kv => kv.Value, StringComparer.OrdinalIgnoreCase);
        }
    }

    internal static class WorldMapHooks
    {
        /// <summary>
        /// The same world map load ModWorldMap merges into: once it is done, every marker may stand
        /// somewhere new, so Markers.Changed is raised with no single marker named.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            var load = typeof(cnk).Assembly.GetType("d6f", true)
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.ReturnType == typeof(dse) && m.GetParameters().Length == 0);
            harmony.Patch(load, postfix: new HarmonyMethod(typeof(WorldMapHooks).GetMethod("Loaded", BindingFlags.NonPublic | BindingFlags.Static)));
        }

        static void Loaded()
        {
            try { Markers.Raise(); }
            catch (Exception e) { PatchGuard.Failed("WorldMapHooks.Loaded", e); }
        }
    }
}
