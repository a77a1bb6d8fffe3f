/*
 * Redirects the game's save folder. Set records the wanted folder name, and Apply makes it active
 * unless a load is running. Two Harmony prefixes then answer the game's folder lookups with a path
 * under that folder instead of the original. The resolved path is cached in root and rebuilt only
 * when Apply changes the active folder, so numbering is chosen once per change.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    internal static class SaveLocation
    {
        /// <summary>The requested folder under the game's save folder, whether in effect
        /// yet or not.</summary>
        internal static string Wanted;
        /// <summary>
        /// The folder actually in effect; it differs from Wanted while a change waits for a load to
        /// finish.
        /// </summary>
        private static string active;
        private static string root;

        internal static void Set(string folder)
        {
            if (Wanted == folder) return;
            Wanted = folder;
            Apply();
        }

        /// <summary>Puts <see cref="Wanted"/> in effect now, unless a load is running.</summary>
        internal static void Apply()
        {
            // A change requested during a load stays pending until a later Apply call brings it
            // in.
            if (active == Wanted || Saves.IsLoading) return;
            active = Wanted;
            // Clearing root makes Pick run again for the new folder.
            root = null;
            if (active != null)
            {
                try { Directory.CreateDirectory(Root()); }
                catch (Exception e) { Log.Warn("saves: " + e.Message); }
            }
            Log.Write("saves: the save folder is now " + (active ?? d5x.u));
        }

        /// <summary>The chosen folder in the game's save folder; a folder that already holds
        /// an <c>info.dat</c> gets a numbered name instead.</summary>
        private static string Root() => root ?? (root = Pick(active));
        private static string Pick(string folder)
        {
            var under = Path.Combine(d5x.e(), d5x.u);
            var target = Path.Combine(under, folder);
            // Example: for folder Mods, if Mods holds info.dat then Mods (2) is tried, then Mods
            // (3), until one lacks it; a folder without info.dat is used as is.
            for (int n = 2; File.Exists(Path.Combine(target, "info.dat")); n++)
                target = Path.Combine(under, folder + " (" + n + ")");
            return target;
        }

        internal static void Install(Harmony harmony)
        {
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            harmony.Patch(typeof(d5x).GetMethod("k", all, null, Type.EmptyTypes, null), new HarmonyMethod(typeof(SaveLocation).GetMethod(nameof(Folder), all)));
            harmony.Patch(typeof(d5x).GetMethod("d", all, null, new[] { typeof(string) }, null), new HarmonyMethod(typeof(SaveLocation).GetMethod(nameof(SaveFolder), all)));
        }

        private static bool Folder(ref string __result)
        {
            // With no active override the prefix returns true and the game's own lookup runs.
            if (active == null) return true;
            __result = Root();
            return false;
        }

        /// <summary>Puts a named save's folder under the chosen folder.</summary>
        private static bool SaveFolder(string __0, ref string __result)
        {
            if (active == null) return true;
            __result = Path.Combine(Root(), __0);
            return false;
        }
    }
}
