/*
 * Patches the game with Harmony so that mod zones reach its zone list and its file reads. Install
 * runs once and adds three patches. A postfix on d6f.aq0 keeps the returned list in Indexed and
 * merges mod zones into it. A prefix on c1a.a(string) sends a missing zone file to the adding
 * mod's folder. A prefix on d6f.a(bfc) places a mod zone's first level file instead of the game's
 * own code. Later, Reindex reuses Indexed whenever a mod adds or forgets a zone.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// The game's zone list, and the hooks that put mod zones into it once
    /// it is ready and serve their files where the game reads a zone's.
    /// </summary>
    internal static class ZoneHooks
    {
        /// <summary>The one that holds every zone by name, once it has read its file.</summary>
        internal static dse Indexed;

        /// <summary>Add (or update) a mod's zones in the zone list the game has.</summary>
        internal static void Reindex()
        {
            // Indexed is read once into a local, so the whole call works on one list.
            var index = Indexed;
            if (index == null) return;
            // On failure Indexed is cleared, and later Reindex calls do nothing until IndexReady
            // receives a list again.
            try { Zones.Index(index); }
            catch (Exception e) { Log.Warn("zones: " + e.Message); Indexed = null; }
        }

        /// <summary>
        /// As a postfix, __result is the list that the game's method returned.
        /// </summary>
        private static void IndexReady(dse __result)
        {
            // Skips null and a list already merged, so repeated returns of the same object are
            // indexed only once.
            if (__result == null || ReferenceEquals(Indexed, __result)) return;
            // Indexed is set only after Index succeeds, so a failed merge is retried the next time
            // the method returns.
            try { Zones.Index(__result); Indexed = __result; }
            catch (Exception e) { Log.Warn("zones: " + e.Message); }
        }

        /// <summary>
        /// A zone file the game asks for that does not exist is taken from
        /// the folder of the mod that added the zone, where it has one.
        /// </summary>
        private static void ZoneFile(ref string __0)
        {
            // Any exception is logged and the requested path is left as it was.
            try
            {
                // Empty paths and existing files pass through untouched.
                if (string.IsNullOrEmpty(__0) || System.IO.File.Exists(__0)) return;
                string file;
                // The name stem is taken as the zone id and the full file name is passed along;
                // for example, ".../Q.uz" asks TryFile for id Q and "Q.uz". __0 is replaced only
                // when that file exists.
                if (Zones.TryFile(System.IO.Path.GetFileNameWithoutExtension(__0),
                                  System.IO.Path.GetFileName(__0), out file))
                    __0 = file;
            }
            catch (Exception e) { Log.Warn("zones: " + e.Message); }
        }

        /// <summary>
        /// A mod zone's first level file goes where the game looks for it on
        /// a first visit: into the game's folder with loose files, otherwise
        /// into the save's store. The result tells whether it was new there.
        /// </summary>
        private static bool FirstVisit(bfc __0, ref bool __result)
        {
            // Any exception is logged and the method returns true, which lets the game's own
            // method run.
            try
            {
                string ours;
                // a zone without a file of its own is left to the game
                if (__0 == null || !Zones.TryFile(__0.d(), __0.d() + "_L1.uzl", out ours)) return true;
                var file = __0.d() + "_L1.uzl";
                // LooseFiles is the static bmg.a field, read on every call. When it is true, the
                // file goes into the folder given by d5x.m().
                if (LooseFiles != null && (bool)LooseFiles.GetValue(null))
                {
                    // loose files: copy the zone's file into the game's
                    // folder once
                    var copy = System.IO.Path.Combine(d5x.m(), file);
                    // __result is true only when the copy is new; an existing copy is kept and
                    // never overwritten.
                    __result = !System.IO.File.Exists(copy);
                    if (__result) System.IO.File.Copy(ours, copy);
                }
                else
                {
                    // archived: a file in the save's own store
                    var save = System.IO.Path.Combine(d5x.x, file).ToLowerInvariant();
                    // When bmg.b(save) reports the file absent, __result is true and the file is
                    // added.
                    __result = !bmg.b(save);
                    if (__result) bmg.a(save, ours);
                }
                // Returning false skips the game's method, so the __result set above is the answer
                // it gets.
                return false;
            }
            catch (Exception e) { Log.Warn("zones: first visit: " + e.Message); return true; }
        }

        /// <summary>
        /// Each target method is found by exact name and parameter list. GetType with throwOnError
        /// true makes a missing d6f throw here.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // Turns a non-public static method of ZoneHooks, found by name, into a Harmony patch
            // method.
            Func<string, HarmonyMethod> x = (n) =>
                new HarmonyMethod(typeof(ZoneHooks).GetMethod(n, BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(typeof(cnk).Assembly.GetType("d6f", true).GetMethod("aq0",
                    BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null),
                postfix: x("IndexReady"));
            harmony.Patch(typeof(c1a).GetMethod("a", BindingFlags.Static | BindingFlags.Public,
                    null, new[] { typeof(string) }, null),
                prefix: x("ZoneFile"));
            harmony.Patch(typeof(cnk).Assembly.GetType("d6f", true).GetMethod("a",
                    BindingFlags.Static | BindingFlags.NonPublic,
                    null, new[] { typeof(bfc) }, null),
                prefix: x("FirstVisit"));
        }

        /// <summary>
        /// Read by reflection once, when the class initializes; its value is fetched anew in each
        /// FirstVisit call.
        /// </summary>
        private static readonly FieldInfo LooseFiles =
            typeof(bmg).GetField("a", BindingFlags.Static | BindingFlags.Public);
    }
}
