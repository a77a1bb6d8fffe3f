/*
 * Adds a Harmony postfix to the game's parameterless static method that returns the world map,
 * found by its signature. The postfix merges zones from the mods' .world files. Every overlay file
 * under Maps\World except SouthUnderrail.world is read, and each of its zones is matched by name,
 * ignoring case, against the loaded list. A matching zone is overwritten in place and a new name
 * is appended. AddedBy is rebuilt on every load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Ouroboros.Common.Framework.Serialization;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Merges the zones of mods' world map files into the game's world map when it loads:
    /// a zone with the name of one already there replaces it, any other is added.
    /// </summary>
    internal static class ModWorldMap
    {
        internal static void Install(Harmony harmony)
        {
            // Single throws unless d6f has exactly one static method that takes no parameters and
            // returns dse.
            var deserialize = typeof(cnk).Assembly.GetType("d6f", true)
                .GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .Single(m => m.ReturnType == typeof(dse) && m.GetParameters().Length == 0);
            harmony.Patch(deserialize, postfix: new HarmonyMethod(typeof(ModWorldMap).GetMethod("Loaded", BindingFlags.NonPublic | BindingFlags.Static)));
        }

        /// <summary>
        /// Found as the only field of type List&lt;bfc&gt;. The same field is read on the game's
        /// map and on each mod's map.
        /// </summary>
        static readonly FieldInfo List = typeof(dse).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(List<bfc>));

        /// <summary>
        /// For each zone the game's own map doesn't have, the mod whose file added it, as of the last load.
        /// </summary>
        internal static Dictionary<string, string> AddedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        static void Loaded(dse __result)
        {
            // Errors go to PatchGuard.Failed instead of propagating. Zones merged before the error
            // stay in the list.
            try
            {
                if (__result == null) return;
                var zones = (List<bfc>)List.GetValue(__result);
                var added = 0;
                var replaced = 0;
                // Names present before any mod file is read. A mod that replaces one of these
                // zones is not recorded in AddedBy.
                var known = new HashSet<string>(zones.Where(x => x != null && x.d() != null).Select(x => x.d()), StringComparer.OrdinalIgnoreCase);
                var addedBy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Each entry is an array: [0] names the mod, [1] is checked and logged by its file
                // name, and [2] is the path that is read.
                foreach (var f in DataOverlayFiles.AllUnder(@"Maps\World", ".world"))
                {
                    var ours = f[0];
                    var path = f[2];
                    if (string.Equals(Path.GetFileName(f[1]), "SouthUnderrail.world", StringComparison.OrdinalIgnoreCase)) continue;
                    dse map;
                    try { map = eoq.DeserializeFromBinaryFileCompressed<dse>(path, dds.a(), true); }
                    catch (Exception e) { Log.Warn("world map: " + ours + ": " + Path.GetFileName(path) + " unreadable: " + e.Message); continue; }
                    if (map == null) continue;
                    foreach (var x in (List<bfc>)List.GetValue(map))
                    {
                        if (x == null || x.d() == null) continue;
                        // Matching runs against the growing list, which already holds earlier
                        // mods' zones. When two mods share a zone name, the later file wins and
                        // its zone counts as replaced.
                        var dupe = zones.FindIndex(y => y != null && string.Equals(y.d(), x.d(), StringComparison.OrdinalIgnoreCase));
                        if (dupe >= 0) { zones[dupe] = x; replaced++; }
                        else { zones.Add(x); added++; }
                        if (!known.Contains(x.d())) addedBy[x.d()] = ours;
                    }
                    Log.Write("world map: " + ours + ": " + Path.GetFileName(f[1]));
                }
                // Swapped whole, so names from an earlier load do not linger.
                AddedBy = addedBy;
                if (added + replaced > 0) Log.Write("world map: " + added + " zone(s) added, " + replaced + " replaced by mods");
            }
            catch (Exception e) { PatchGuard.Failed("ModWorldMap.Loaded", e); }
        }
    }
}
