/*
 * Hooks the game's sheet write, sheet read, sheet choice and delete confirmation through Harmony,
 * and moves per-mod data between side files and the live store, where each mod's entry sits under
 * a "character:" key. A read records a sheet's side-file data in a weak table keyed by the sheet
 * object. Choosing that sheet copies the data into the store and keeps it as pending. NewGame
 * applies pending again, and ZoneReady hands it to the Imported hooks once. Writing and Written
 * bracket each sheet write and share a thread-static flag, so a sheet of another character gets no
 * side file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    // the character's mod data travels with its sheet in <name>.works.json: written next to it on
    // export, read beside the selected sheet, handed back when that character starts a new game,
    // and dropped when creation is cancelled
    internal static class CharacterFiles
    {
        /// <summary>
        /// Store keys with this prefix hold per-mod character data, and the text after the prefix
        /// is the mod's key in the side file. For example, "character:Foo" is written there as
        /// "Foo".
        /// </summary>
        internal const string Prefix = "character:";
        /// <summary>
        /// These are the side-file keys this class writes. The old file goes to SideFile with this
        /// list, and a file that still holds other keys is rewritten rather than deleted.
        /// </summary>
        private static readonly string[] OwnKeys = { "format", "works", "character" };
        /// <summary>
        /// Char reads this field to get the sheet object that identifies one character across Read,
        /// Chosen and Writing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo CharField =
            typeof(ajk).GetField("a", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public);
        /// <summary>
        /// Weak keys let an entry go with its sheet object, so sheets that are read but never
        /// chosen leave nothing behind.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<e3q, Dictionary<string, object>> imported =
            new System.Runtime.CompilerServices.ConditionalWeakTable<e3q, Dictionary<string, object>>();
        /// <summary>
        /// Chosen sets this. It stays set through NewGame so the data can be applied again, and
        /// ZoneReady takes it once. Forget and CreationCancelled null it.
        /// </summary>
        private static Dictionary<string, object> pending;
        /// <summary>
        /// This is used only for logs and CharacterImport. ZoneReady leaves it set, so only pending
        /// tells whether data is waiting.
        /// </summary>
        private static string pendingName;
        // set while the exported sheet belongs to another character than the player
        [ThreadStatic] private static bool othersSheet;
        // the confirmation on the list's delete button; a confirmed delete takes the side file too
        private static readonly Type DeleteConfirm = typeof(e7u).GetNestedType("b",
            System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// The field m_b is tried first, then b. A null here turns Deleted into a no-op.
        /// </summary>
        private static readonly System.Reflection.FieldInfo DeletePath = DeleteConfirm == null ? null :
            DeleteConfirm.GetField("m_b", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance) ??
            DeleteConfirm.GetField("b", System.Reflection.BindingFlags.NonPublic |
                System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// A null result means the field holds no e3q, and every caller treats that as no
        /// character.
        /// </summary>
        private static e3q Char(ajk __instance)
        {
            return CharField.GetValue(__instance) as e3q;
        }

        /// <summary>
        /// A sheet path p gives p + ".works.json", so the sheet's own extension stays in front.
        /// </summary>
        private static string Side(string charFile)
        {
            return charFile + ".works.json";
        }

        /// <summary>
        /// This is the Harmony prefix of ajk.b(string), and __0 is the sheet's path. Each step has
        /// its own catch, so a failing step never blocks the write or the steps after it.
        /// </summary>
        private static void Writing(ajk __instance, string __0)
        {
            try
            {
                var sheet = Char(__instance);
                var player = World.Player;
                // This is true only when some other character in the world, not the player, holds
                // the sheet. An unknown sheet or a missing player counts as the player's own.
                othersSheet = sheet != null && player != null && player.PlayerData != sheet && World.Characters
                    .Any(c => c.PlayerData == sheet);
            }
            catch (Exception e)
            {
                // When the check fails, the side file is written as usual.
                othersSheet = false;
                Log.Write("export: " + e.Message);
            }
            // mod statuses and slots stay out of the sheet; Written puts them back
            try
            {
                // Exporting hooks get the path while statuses and slots are still in place, before
                // they are stripped.
                if (CharacterCreation.Exporting.Any)
                {
                    var data = new CharacterExport { Path = __0 };
                    CharacterCreation.Exporting.Run(h => h(data));
                }
            }
            catch (Exception e)
            {
                Log.Warn("export: " + e.Message);
            }
            try { ModStatusStore.Strip(); }
            catch (Exception e) { Log.Warn("export: statuses: " + e.Message); }
            try { ModSlots.Strip(); }
            catch (Exception e) { Log.Warn("export: slots: " + e.Message); }
        }

        /// <summary>
        /// This is the Harmony finalizer, so it runs even when the write threw. Statuses and slots
        /// are put back first in every case.
        /// </summary>
        private static Exception Written(string __0, Exception __exception)
        {
            try { ModStatusStore.PutBack(); }
            catch (Exception e) { Log.Warn("export: statuses: " + e.Message); }
            try { ModSlots.PutBack(); }
            catch (Exception e) { Log.Warn("export: slots: " + e.Message); }
            // Returning the exception makes a failed write fail as before, and that write touches
            // no side file. Every later path returns null, so errors here never reach the game.
            if (__exception != null) return __exception;
            // Another character's sheet gets no side file, and any file already there is left as
            // it is.
            if (othersSheet)
            {
                Log.Write("export: " + Path.GetFileName(__0) + " (another character's sheet: no character data)");
                return null;
            }
            try
            {
                // Only non-empty dictionaries count. For example, character:A = {x:1} and
                // character:B = {} give {A:{x:1}}.
                var ch = SaveFiles.Current.Where(kv => kv.Key.StartsWith(Prefix, StringComparison.Ordinal) && kv.Value is
                    Dictionary<string, object> && ((Dictionary<string, object>)kv.Value).Count > 0)
                    .ToDictionary(kv => kv.Key.Substring(Prefix.Length), kv => kv.Value);
                var path = Side(__0);
                Dictionary<string, object> old = null;
                if (File.Exists(path))
                {
                    // An unreadable old file leaves old null, so its other keys are lost and the
                    // file is written from scratch.
                    try { old = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>; }
                    catch (Exception e) { Log.Write("export: " + Path.GetFileName(path) + " unreadable, replaced: " + e.Message); }
                }
                // With no mod data and nothing foreign in the old file, a stale side file is
                // removed. Otherwise the file is rewritten, with character null when no mod has
                // data, so the other keys survive.
                if (ch.Count == 0 && !SideFile.HasOthers(old, OwnKeys))
                {
                    if (File.Exists(path)) File.Delete(path);
                }
                else
                    File.WriteAllText(path, Json.Write(SideFile.Merge(old, new Dictionary<string, object>
                    {
                        { "works", "0.0.1" },
                        { "character", ch.Count == 0 ? null : ch }
                    }, OwnKeys, 1.0), true));
                Log.Write("export: " + Path.GetFileName(__0) +
                    (ch.Count == 0 ? string.Empty : ", character data of " + ch.Count + " mods"));
            }
            catch (Exception e) { Log.Warn("export: " + e.Message); }
            return null;
        }

        /// <summary>
        /// This is the Harmony postfix of the static ajk.a(string), and __result is the sheet read
        /// from __0. Only a side file with a character dictionary is recorded.
        /// </summary>
        private static void Read(string __0, ajk __result)
        {
            if (__result == null || Char(__result) == null) return;
            try
            {
                var path = Side(__0);
                if (!File.Exists(path)) return;
                var root = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                var ch = root == null ? null : root.ContainsKey("character") ?
                    root["character"] as Dictionary<string, object> : null;
                if (ch == null) return;
                // ConditionalWeakTable.Add throws on an existing key, so any earlier entry for
                // this sheet object is removed first and the newer file wins.
                imported.Remove(Char(__result));
                imported.Add(Char(__result), ch);
            }
            catch (Exception e) { Log.Warn("import: " + Path.GetFileName(__0) + ": " + e.Message); }
        }

        /// <summary>
        /// This is the Harmony postfix of iw's a method whose second parameter is el5. The sheet
        /// comes from the first argument's field g.
        /// </summary>
        private static void Chosen(object __0)
        {
            try
            {
                var field = __0 == null ? null : __0.GetType().GetField("g", System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                var menu = field == null ? null : field.GetValue(__0) as ajk;
                if (menu == null) return;
                // Any earlier choice and all character: keys are dropped first. A sheet without
                // imported data therefore starts with no mod data, not with the last chosen
                // sheet's data.
                pending = null;
                pendingName = null;
                var ch = menu == null ? null : Char(menu);
                Clear();
                Dictionary<string, object> data;
                if (ch != null && imported.TryGetValue(ch, out data))
                {
                    pending = data;
                    pendingName = ((efk)ch).Name;
                    Apply(data);
                    Log.Write("import: " + ((efk)ch).Name + ", character data of " + data.Count + " mods");
                }
            }
            catch (Exception e) { Log.Warn("import: " + e.Message); }
        }

        /// <summary>
        /// Each value goes to JSON text and is parsed back, so the store gets a value rebuilt from
        /// text rather than the object held in pending.
        /// </summary>
        private static void Apply(Dictionary<string, object> ch)
        {
            foreach (var kv in ch)
                SaveFiles.Current[Prefix + kv.Key] = Json.Parse(Json.Write(kv.Value, false));
        }

        private static void Clear()
        {
            // The matching keys are copied to a list first, so the store isn't changed while its
            // key collection is being enumerated.
            var keys = SaveFiles.Current.Keys.Where(k => k.StartsWith(Prefix, StringComparison.Ordinal)).ToList();
            foreach (var k in keys) SaveFiles.Current.Remove(k);
        }

        /// <summary>
        /// This puts pending back into the store when a new game starts. Pending stays set for
        /// ZoneReady.
        /// </summary>
        internal static void NewGame()
        {
            if (pending != null) Apply(pending);
        }

        /// <summary>
        /// Unlike CreationCancelled, this leaves the store's character: keys as they are.
        /// </summary>
        internal static void Forget()
        {
            pending = null;
            pendingName = null;
        }

        internal static void CreationCancelled()
        {
            if (pending != null) Log.Write("import: cancelled, " + pendingName + "'s data dropped");
            Forget();
            Clear();
        }

        // the new game's zone is up: the imported data is handed over and the hooks are told
        internal static void ZoneReady()
        {
            // Pending is taken and nulled first, so a second call hands nothing over.
            var data = pending;
            pending = null;
            if (data == null) return;
            Log.Write("import: " + pendingName + " started with its character data");
            if (CharacterCreation.Imported.Any)
            {
                var data2 = new CharacterImport { Name = pendingName };
                CharacterCreation.Imported.Run(h => h(data2));
            }
        }

        /// <summary>
        /// This is the Harmony postfix of the confirmation's g0, and only the answer "Y" goes on.
        /// </summary>
        private static void Deleted(object __instance, string A_0)
        {
            if (A_0 != "Y" || DeletePath == null) return;
            try
            {
                var path = DeletePath.GetValue(__instance) as string;
                // The side file goes only when the sheet itself is already gone, so a delete that
                // left the sheet in place keeps its data.
                if (path != null && !File.Exists(path) && File.Exists(Side(path)))
                {
                    File.Delete(Side(path));
                    Log.Write("export: deleted " + Path.GetFileName(Side(path)) + " with its character");
                }
            }
            catch (Exception e) { Log.Warn("export: " + e.Message); }
        }

        internal static void Install(Harmony harmony)
        {
            // This builds a HarmonyMethod from one of this class's private static handlers, looked
            // up by name.
            Func<string, HarmonyMethod> m = n => new HarmonyMethod(typeof(CharacterFiles).GetMethod(n,
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
            // Patch takes the prefix, postfix, transpiler and finalizer in that order, so Writing
            // is the prefix and Written the finalizer.
            harmony.Patch(typeof(ajk).GetMethod("b", System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null),
                m("Writing"), null, null, m("Written"));
            harmony.Patch(typeof(ajk).GetMethod("a", System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.Public, null, new[] { typeof(string) }, null), null, m("Read"), null, null);
            // First throws when no matching method exists, so Install fails here instead of
            // running without the choice hook.
            harmony.Patch(typeof(iw).GetMethods(System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public |
                System.Reflection.BindingFlags.NonPublic).First(x => x.Name == "a" && x.GetParameters().Length == 2 &&
                x.GetParameters()[1].ParameterType == typeof(el5)), null, m("Chosen"), null, null);
            if (DeleteConfirm != null)
                harmony.Patch(DeleteConfirm.GetMethod("g0", System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public), null, m("Deleted"), null, null);
            else Log.Write("export: the delete confirmation isn't where expected; side files stay after a delete");
        }
    }
}
