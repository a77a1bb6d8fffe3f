/*
 * Keeps each save's mod data in a JSON file in the save's folder and, as a backup, in a global
 * variable inside the save. Load resets the shared Current, Versions and Root from the file.
 * Recover then fills them from the backup, but only when Load left Root null. When saving, Embed
 * must run before Save: Embed draws the new Token, and both methods then call Build, which prunes
 * Current, refreshes Versions and merges onto Root, so the file and the backup carry the same
 * token. Section and Read look at a save's file directly and touch none of this state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnderRailWorks.Internal {
    internal static class SaveFiles {
        // Each save's "mod data" lives in a small JSON file inside the save folder (one
        // JSON value per mod), so it doesn't expand the save file but stays with it.
        internal const string FileName = "UnderRailWorks.json";

        // The save's file as it was read.
        internal static Dictionary<string, object> Root;

        // A copy of the data is kept inside every save too (a global variable), to
        // recover from when the file was lost.
        internal const string BackupVariable = "works_data";
        /// <summary>
        /// A limit on the length of the JSON text, 4 &lt;&lt; 20 = 4,194,304 characters. Embed
        /// compares text.Length against it, and a longer text gets no backup at all.
        /// </summary>
        private const int BackupLimit = 4 << 20;
        internal const double Format = 1d;

        /// <summary>The folder of a save, by name (which is how it identifies).</summary>
        internal static string Folder(string save) {
            // Any exception becomes null, and every caller treats a null folder as a save with no
            // file.
            try {
                return d5x.d(save); // the game converts a save's name into its folder
            } catch {
                return null;
            }
        }

        /// <summary>A new id for every save written, so the file and the copy inside
        /// the save can be matched.</summary>
        static string Token = string.Empty;

        /// <summary>Keeps what the mods store inside every save too: a save whose file
        /// is gone has it back.</summary>
        internal static void Embed(string save) {
            // Sixteen hex digits of a new GUID. Build writes it under "token", and Save's later
            // Build reuses it, which is how Recover can tell that a file and a backup come from
            // different saves.
            Token = Guid.NewGuid().ToString("N").Substring(0, 16);
            var data = Build(save);
            // When there is nothing to keep, the variable is removed too, so an older backup can't
            // come back on a later Recover.
            if (data == null) { Variables.Global.Remove(BackupVariable); return; }
            var text = Json.Write(data, true);
            if (text.Length > BackupLimit) {
                // No copy, rather than one that would outgrow the save.
                Variables.Global.Remove(BackupVariable);
                Log.Warn("saves: mod data is " + text.Length / 1024 + " KB: no copy kept inside the save (only " + FileName + ")");
                return;
            }
            Variables.Global.Set(BackupVariable, text);
        }

        /// <summary>A save whose UnderRailWorks.json is gone comes back out of the
        /// copy inside.</summary>
        internal static void Recover(string save) {
            // Relies on Load having run for this save first, since a null Root is what says the
            // file was missing or unreadable.
            var text = Variables.Global.Get<string>(BackupVariable, null);
            if (string.IsNullOrEmpty(text)) return;
            Dictionary<string, object> data;
            // A JSON value that isn't an object gives null, and the method then returns without a
            // message.
            try { data = Json.Parse(text) as Dictionary<string, object>; }
            catch (Exception ex) { Log.Warn("saves: the copy of the mods' data inside " + save + " can't be read: " + ex.Message); return; }
            if (data == null) return;
            // The file that's there wins over the copy; a copy from another save is only told.
            if (Root != null) {
                object there, mine;
                // Warns only when both sides carry a token and the two differ as invariant
                // strings; a side without a token is never reported.
                if (Root.TryGetValue("token", out mine) && data.TryGetValue("token", out there) &&
                    !object.Equals(Convert.ToString(mine, CultureInfo.InvariantCulture), Convert.ToString(there, CultureInfo.InvariantCulture)))
                    Log.Warn("saves: " + save + ": " + FileName + " and the copy inside the save are from different saves; the file is used");
                return;
            }
            object v;
            // Entries are added over what Load left in Current and Versions (empty after a missing
            // file), with version values turned into invariant strings.
            if (data.TryGetValue("mods", out v) && v is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)v) Current[kv.Key] = kv.Value;
            if (data.TryGetValue("versions", out v) && v is Dictionary<string, object>)
                foreach (var kv in (Dictionary<string, object>)v) Versions[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
            // The backup becomes Root, so the next Build merges onto it as it would onto a file.
            Root = data;
            // A backup with no mod entries is restored without any message.
            if (Current.Count == 0) return;
            Log.Write("saves: " + save + ": its " + FileName + " is missing or unreadable (saved without UnderRailWorks, or the file removed): mod data for " + Current.Count + " mods restored from the copy inside the save");
            Notify.Log("UnderRailWorks: this save's mod data file was missing or unreadable (last saved without Works?). Mods' data was restored as it was at its last save with Works.");
        }

        /// <summary>
        /// The top-level keys Build writes itself. Build passes them with Root to
        /// SideFile.HasOthers and SideFile.Merge, to tell them apart from any other keys the file
        /// held.
        /// </summary>
        internal static readonly string[] OwnKeys = { "format", "works", "mods", "versions", "running", "zone", "token" };

        /// <summary>Each mod's data in the current save, by the mod's key.</summary>
        internal static Dictionary<string, object> Current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Version text for each key of Current. Build refreshes it from loaded mods, and a mod
        /// that isn't loaded keeps the version the file recorded.
        /// </summary>
        internal static Dictionary<string, string> Versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Forgets the previous save's mod data (a new game).</summary>
        internal static void NewGame() {
            // Root is cleared too, so the next Build has no earlier data to merge onto and a later
            // Recover treats the game as having no file.
            Current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Root = null;
        }

        internal static void Load(string save) {
            Current = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Versions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Root = null; // a save without the file doesn't keep the last one's data
            var folder = Folder(save);
            var path = folder == null ? null : Path.Combine(folder, FileName);
            // No folder or no file leaves everything empty and Root null, which is the case
            // Recover restores from the backup.
            if (path == null || !File.Exists(path)) return;
            try {
                // A file whose JSON isn't an object leaves data null: nothing is read and Root
                // stays null, so Recover may still restore the backup.
                var data = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                if (data != null && data.ContainsKey("mods") && data["mods"] is Dictionary<string, object>)
                    foreach (var kv in (Dictionary<string, object>)data["mods"]) Current[kv.Key] = kv.Value;
                if (data != null && data.ContainsKey("versions") && data["versions"] is Dictionary<string, object>)
                    foreach (var kv in (Dictionary<string, object>)data["versions"]) Versions[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture);
                Root = data;
                var format = SideFile.FormatOf(data);
                // A format above 1 only warns; the values are still used as read.
                if (format > 1) Log.Warn("saves: " + save + ": mod data written by a newer UnderRailWorks (format " + format + "); read as well as this version can, and what it added is kept when saving");
                Log.Write("saves: mod data for " + Current.Count + " mods from " + save);
            } catch (Exception ex) {
                // The game loads a save regardless of this file, so the save won't be lost,
                // but none of the mods' data can be used either: say so, and keep the broken
                // file aside.
                var aside = path + ".bad";
                // The broken file is renamed to FileName.bad, so the next Load no longer finds it.
                // If the move fails, the log says so in place of the new name.
                try { FileRetry.MoveOver(path, aside); } catch { aside = "(couldn't move it)"; }
                // Whatever was copied in before the failure is dropped, so no half-read data is
                // used.
                Current.Clear();
                Versions.Clear();
                Log.Error("saves: " + path + " can't be read (" + ex.Message + "): the mods' data of this save is missing; the file was kept as " + aside);
                Notify.Log("UnderRailWorks: this save's mod data couldn't be read (details in UnderRailWorks.log).");
            }
        }

        // One mod's part of a save's file, straight from the file and nothing else.
        internal static object Section(string save, string key) {
            var folder = Folder(save);
            var path = folder == null ? null : Path.Combine(folder, FileName);
            if (path == null || !File.Exists(path)) return null;
            try {
                // Read fresh from disk on each call, so the result reflects the file as last
                // written, not Current.
                var root = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                object sec;
                if (root == null || !root.TryGetValue("mods", out sec) || !(sec is Dictionary<string, object>)) return null;
                // The key is matched case-insensitively by walking the entries, whatever comparer
                // the parsed dictionary has; the first match is returned.
                foreach (var kv in (Dictionary<string, object>)sec)
                    if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
                return null;
            } catch (Exception ex) {
                Log.Warn("saves: " + path + ": " + ex.Message);
                return null;
            }
        }

        // What a save's file records, taken on its own, without pretending to belong to the run.
        internal sealed class SaveMods {
            /// <summary>
            /// Null when the file has no "running" list, which is not the same as an empty list.
            /// </summary>
            internal List<string> Running;
            internal string Zone, ZoneName, ZoneMod, ZoneModName;
            /// <summary>
            /// Each owning mod's id, mapped to the version recorded for its data, or to an empty
            /// string when none was recorded.
            /// </summary>
            internal Dictionary<string, string> WithData = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        }

        internal static SaveMods Read(string save) {
            var r = new SaveMods();
            var folder = Folder(save);
            var path = folder == null ? null : Path.Combine(folder, FileName);
            // Every failure path returns the same empty SaveMods, so callers can't tell a missing
            // file from an unreadable one except through the log.
            if (path == null || !File.Exists(path)) return r;
            try {
                var root = Json.Parse(File.ReadAllText(path)) as Dictionary<string, object>;
                if (root == null) return r;
                object v;
                if (root.TryGetValue("running", out v) && v is List<object>)
                    r.Running = ((List<object>)v).Where(x => x != null).Select(x => x.ToString()).ToList();
                var zone = root.TryGetValue("zone", out v) ? v as Dictionary<string, object> : null;
                if (zone != null) {
                    Func<string, string> field = key => {
                        object w;
                        return zone.TryGetValue(key, out w) && w != null ? w.ToString() : null;
                    };
                    r.Zone = field("id"); r.ZoneName = field("name"); r.ZoneMod = field("mod"); r.ZoneModName = field("modName");
                    // Id and mod must both be present. For example, {"id":"a","name":"b"} ends
                    // with Zone and ZoneMod null, while ZoneName stays "b".
                    if (r.Zone == null || r.ZoneMod == null) { r.Zone = r.ZoneMod = null; }   // a piece of one, not a zone
                }
                var ver = root.TryGetValue("versions", out v) ? v as Dictionary<string, object> : null;
                if (root.TryGetValue("mods", out v) && v is Dictionary<string, object>)
                    foreach (var key in ((Dictionary<string, object>)v).Keys) {
                        // Both "character:x" and "x" map to owner x. When a file has both,
                        // whichever the loop meets last sets WithData["x"], with the version
                        // looked up under its own original key.
                        var owner = key.StartsWith("character:", StringComparison.Ordinal) ? key.Substring("character:".Length) : key;
                        object vv = null;
                        if (ver != null) ver.TryGetValue(key, out vv);   // a write under a mod's "character:" name is the mod's data
                        r.WithData[owner] = vv == null ? string.Empty : Convert.ToString(vv, CultureInfo.InvariantCulture);
                    }
            } catch (Exception ex) { Log.Warn("saves: " + path + ": " + ex.Message); }
            return r;
        }

        // What the mods already put in a save, and made it say so.
        static Dictionary<string, object> Build(string save) {
            // A mod whose data is an empty JSON object is removed from Current itself, so its
            // section disappears from both the file and the backup.
            var hidden = Current.Where(kv => kv.Value is Dictionary<string, object> && ((Dictionary<string, object>)kv.Value).Count == 0).Select(kv => kv.Key).ToList();
            foreach (var h in hidden) Current.Remove(h);
            foreach (var k in Current.Keys) {
                var owner = k.StartsWith("character:", StringComparison.Ordinal) ? k.Substring("character:".Length) : k;
                var mod = ModLoader.Find(owner);
                // Only loaded mods with a version update this entry; entries of mods that aren't
                // loaded keep the version read from the save.
                if (mod != null && mod.Loaded && mod.Version != null) Versions[k] = mod.VersionText;
            }
            // Versions whose key no longer has data are left out of what is written, but they stay
            // in Versions.
            var ver = Versions.Where(kv => Current.ContainsKey(kv.Key)).ToDictionary(kv => kv.Key, kv => (object)kv.Value);
            var running = Mods.Running(false).Cast<object>().ToList();
            // Null means there is nothing to keep: no mod data, no running mods and nothing in
            // Root beyond the own keys. Save then deletes the file, and Embed removes the backup.
            if (Current.Count == 0 && running.Count == 0 && !SideFile.HasOthers(Root, OwnKeys)) return null;   // nothing to keep: no file (a new game)
            var data = new Dictionary<string, object> {
                { "works", "0.0.1" },
                { "mods", Current },
                { "versions", ver },
                { "running", running },
                { "token", Token }
            };
            var zoneId = World.ZoneId;
            var zoneOwner = Zones.OwnerOf(zoneId);
            // The zone entry is written only when Zones.OwnerOf names an owner. The name falls
            // back to the zone id, and modName falls back to the owner's id when ModLoader.Find
            // has no such mod.
            if (zoneOwner != null) {
                var info = ModLoader.Find(zoneOwner);
                // The zone the save was made in, and the mod it belongs to.
                data["zone"] = new Dictionary<string, object> {
                    { "id", zoneId }, { "name", Zones.NameOf(zoneId) ?? zoneId },
                    { "mod", zoneOwner }, { "modName", info == null ? zoneOwner : info.Name }
                };
            }
            // Root, the data read at load or restored from the backup, is the base the new data is
            // merged onto.
            return SideFile.Merge(Root, data, OwnKeys, 1);
        }

        /// <summary>Writes a save's mod data: removes what a mod removed from the save's
        /// data; what no loaded mod has any more is kept as it was.</summary>
        internal static void Save(string save) {
            var folder = Folder(save);
            // A missing folder means no file is written and nothing is logged.
            if (folder == null || !Directory.Exists(folder)) return;
            var path = Path.Combine(folder, FileName);
            // Any failure is only logged as a warning and doesn't propagate to the caller.
            try {
                var data = Build(save);
                // Deleting the file when there is nothing to keep means a file left from an
                // earlier write of this save isn't read back with it.
                if (data == null) { FileRetry.Delete(path); return; }
                Dictionary<string, object> zone;
                object z;
                if (data.TryGetValue("zone", out z) && (zone = z as Dictionary<string, object>) != null) Log.Write("saves: " + save + " made in " + zone["mod"] + "'s zone " + zone["id"]);
                // The data is written to a .tmp file first and then moved over the old file, so a
                // failure while writing leaves the previous file whole.
                var tmp = path + ".tmp";
                File.WriteAllText(tmp, Json.Write(data, true));
                FileRetry.Replace(tmp, path);
            } catch (Exception ex) { Log.Warn("saves: " + path + ": " + ex.Message); }
        }
    }
}
