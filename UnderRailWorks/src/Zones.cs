/*
 * Keeps a registry of zones that mods add and of the exits that lead out of them, and moves a
 * zone's saved files in and out of one portable pack. Add records an entry in the owned stack and
 * calls ZoneHooks.Reindex, which merges every entry into the game's zone list through Index. Index
 * remembers the rows it created, so later calls can update those rows or drop them. TryFile maps a
 * requested file name onto the adding mod's Maps folder, and the loading hooks use it for that
 * lookup. AddExit and AddEdgeExit place a usable object or a tile trigger whose handler calls
 * World.Travel, for the player only. Export writes a zone's three store files as one byte pack,
 * and Import and ZoneOf read that pack back in the same order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// A zone of your own. Put the .uz file in your mod's data/Maps folder
    /// and add it; it joins the game's zone list, and
    /// World.Travel(thatZoneId) takes the player in.
    /// <code>
    /// Zones.Add(this, "my-yard", "Long Acre Yard");
    /// World.Travel("my-yard");
    /// </code>
    /// </summary>
    public static class Zones
    {
        /// <summary>The zone is about to be left.</summary>
        public static readonly Hook<System.Action<ZoneLeave>> Leaving =
            new Hook<System.Action<ZoneLeave>>("Zones.Leaving");

        /// <summary>
        /// One added zone. Id is the qualified id and the stack's key, and Local is the id the mod
        /// gave, which is also the stem of its file names. Folder is the directory TryFile reads
        /// from, and Like is the optional zone that Index copies settings from.
        /// </summary>
        private sealed class Entry { public WorksMod Mod; public string Id, Local, Name, Like, Folder; }
        /// <summary>
        /// Entries are keyed by qualified id and grouped by owning mod, so Forget(mod) can drop all
        /// of one mod's zones at once.
        /// </summary>
        private static readonly OwnedStack<Entry> added =
            Stacks.Make<Entry>("zone", null);
        internal static void Forget(string mod)
        {
            // The zone list is rebuilt only when Forget dropped at least one entry. Index then
            // deletes the rows it had added for those zones.
            if (added.Forget(mod).Count > 0) ZoneHooks.Reindex();
        }
        private static List<Entry> Entries
        {
            get
            {
                // Returns a fresh list, so Index can walk it while the stack changes. A key whose
                // TryGet fails between reading Keys and the lookup is skipped.
                var res = new List<Entry>();
                foreach (var id in added.Keys)
                {
                    Entry e;
                    if (added.TryGet(id, out e)) res.Add(e);
                }
                return res;
            }
        }

        /// <summary>
        /// Adds id to the zone list: its files are read from the mod's
        /// data/Maps folder, Maps/[id].uz among them. likeZone names a zone
        /// whose settings the new row copies.
        /// Returns the zone's qualified id.
        /// </summary>
        public static string Add(WorksMod mod, string id, string name, string likeZone = null)
        {
            // A null mod throws here, before mod.Id is read below.
            if (mod == null) throw new ArgumentException("a zone needs a mod and an id");
            ModIds.CheckContentId("zone", id);
            ModScope.Leaves(mod.Id, "zones");
            var qid = ModIds.Qualified(mod.Id, id);
            // The .uz file is looked for under the unqualified id, while the entry is keyed by
            // qid. TryFile bridges the two by swapping the qid prefix for Local.
            var folder = Path.Combine(mod.Info.Folder, "data", "Maps");
            // A missing file is only logged and the zone is still added. TryFile checks for the
            // file on every call, so it starts succeeding once the file appears.
            if (!File.Exists(Path.Combine(folder, id + ".uz")))
                Log.Write("zones: " + mod.Id + ": no " + id + ".uz in " + folder);
            // Name falls back to the qualified id, so the list row always gets a name.
            added.Set(mod.Id, qid, new Entry { Mod = mod, Id = qid, Local = id, Name = name ?? qid,
                                               Like = likeZone, Folder = folder });
            // Reindex does nothing until the game has built its list. Once the list is built,
            // IndexReady merges every entry, so calling Add early loses nothing.
            ZoneHooks.Reindex();
            return qid;
        }

        /// <summary>
        /// An exit you place in a zone: use it and the player goes to
        /// (toZone, toWaypoint) — which is how a house gets its doors.
        /// </summary>
        public static Placement AddExit(WorksMod mod, string id, string zone, string area,
                                        int x, int y, string toZone, string toWaypoint,
                                        string name = null,
                                        string blueprint = "objects\\largemachines\\tchortparts\\tchortholes")
        {
            if (mod == null || id == null || zone == null || toZone == null)
                throw new ArgumentException("an exit needs a mod, an id, its zone and where it goes");
            // The placement id is mod.Id + ".exit." + id; for example, mod "mymod" and id "door"
            // give "mymod.exit.door". Unlike zone ids, it does not go through ModIds.Qualified. A
            // null area falls back to the zone itself.
            var p = new Placement
            {
                Id = mod.Id + ".exit." + id, Zone = zone, Area = area ?? zone,
                X = x, Y = y, Blueprint = blueprint, Name = name,
                OnUse = (Character who) =>
                {
                    // Only the player travels; when any other character uses the object, nothing
                    // happens.
                    if (who != null && who.IsPlayer) World.Travel(toZone, toWaypoint);
                }
            };
            // The same Placement object is returned, so the caller can keep it.
            World.Place(mod, p);
            return p;
        }

        /// <summary>One exit of a zone's own map's edge: where it is, where it goes.</summary>
        public sealed class EdgeExit
        {
            /// <summary>
            /// Instances are built only inside this class. Callers read the public properties,
            /// while Trigger holds the AreaTrigger so that a replacement exit can remove it.
            /// </summary>
            internal EdgeExit() { }
            public string Id { get; internal set; }
            public string Zone { get; internal set; }
            public string Area { get; internal set; }
            public Rectangle Tiles { get; internal set; }
            public string ToZone { get; internal set; }
            internal AreaTrigger Trigger;
        }
        /// <summary>
        /// Holds every edge exit of every zone. Both writers and the EdgeExits getter lock on this
        /// list itself.
        /// </summary>
        private static readonly List<EdgeExit> edge = new List<EdgeExit>();

        /// <summary>
        /// A zone's own map's edge: the player steps on the area's tiles and
        /// goes to (toZone, toWaypoint). An exit of the same id replaces
        /// the one before it.
        /// </summary>
        public static AreaTrigger AddEdgeExit(WorksMod mod, string id,
                                              string zone, string area, Rectangle tiles,
                                              string toZone, string toWaypoint)
        {
            if (mod == null || id == null || zone == null || toZone == null)
                throw new ArgumentException("an exit needs a mod, an id, its zone and where it goes");
            // The qualified id is the key that decides which exit gets replaced.
            var qid = ModIds.Qualified(mod.Id, id);
            var made = DateTime.UtcNow;
            // The trigger is created before taking the lock. The handler captures toZone,
            // toWaypoint and made.
            var trigger = Triggers.Add(mod, zone, area, tiles, (Character who) =>
            {
                // within a second of the zone loading or the exit being made,
                // a step on it is not the player choosing to leave
                if (who == null || !who.IsPlayer) return;
                if ((DateTime.UtcNow - World.ZoneLoadedAt).TotalSeconds < 1) return;
                // For example, for an exit made at 10.0 s, a step at 10.4 s is ignored and a step
                // at 11.2 s travels, provided the zone also loaded more than a second earlier.
                if ((DateTime.UtcNow - made).TotalSeconds < 1) return;
                World.Travel(toZone, toWaypoint);
            }, null);
            AreaTrigger old = null;
            lock (edge)
            {
                var have = edge.FirstOrDefault(e => e.Id == qid);
                // At most one record per qualified id is kept. The first match is taken out and
                // its trigger remembered.
                if (have != null) { old = have.Trigger; edge.Remove(have); }
                edge.Add(new EdgeExit { Id = qid, Zone = zone, Area = area, Tiles = tiles,
                                        ToZone = toZone, Trigger = trigger });
            }
            // The old trigger is removed after the lock is released, so the lock covers only the
            // list change.
            if (old != null) old.Remove();
            return trigger;
        }

        internal static void ForgetEdgeExits(string mod)
        {
            // Matches ids that begin with ModIds.Lower(mod) followed by a dot, ignoring case. The
            // dot keeps one mod from matching another mod whose id merely begins with the same
            // letters.
            lock (edge) edge.RemoveAll(e => e.Id.StartsWith(ModIds.Lower(mod) + ".",
                                                            StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>A copy of the edge exits of the zone being played (safe
        /// to walk while the list changes: triggers remove themselves).</summary>
        public static IList<EdgeExit> EdgeExits
        {
            get
            {
                var zone = World.ZoneId;
                // Filters on World.ZoneId as read at the time of the call, ignoring case. ToList
                // copies the list while the lock is held, so the caller gets a snapshot.
                lock (edge) return edge.Where(e => string.Equals(e.Zone, zone, StringComparison.OrdinalIgnoreCase)).ToList();
            }
        }

        /// <summary>Whether id names a zone a mod added.</summary>
        public static bool IsModZone(string id)
        {
            // Null is rejected before Contains. The lookup uses the qualified id, which is the key
            // Add stores.
            return id != null && added.Contains(id);
        }

        /// <summary>The id of every zone a mod added, whatever it was given.</summary>
        public static IList<string> Added { get { return added.Keys; } }

        /// <summary>The mod's id for a zone, or null if no mod added it.</summary>
        internal static string OwnerOf(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // A zone registered through Add is checked first.
            string owner = added.OwnerOf(id);
            if (owner != null) return owner;
            // a zone a mod put on the world map, or whose file only a mod
            // serves, is that mod's too
            if (ModWorldMap.AddedBy.TryGetValue(id, out owner)) return owner;
            // Otherwise the stock location of the zone's file is checked:
            // data/Maps/Locale/Static/[id].uz under the game folder.
            var stock = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                    "data", "Maps", "Locale", "Static", id + ".uz");
            owner = DataOverlay.ServedBy(stock);
            // The serving mod counts as owner only when no real file exists there, so a stock zone
            // that a mod merely overrides stays unowned.
            return owner != null && !File.Exists(stock) ? owner : null;
        }

        /// <summary>A nicer name than the zone's id, where the game has one.</summary>
        internal static string NameOf(string id)
        {
            // Gives null when the list isn't built yet or id is null. Otherwise it takes the first
            // row whose d() equals id, ignoring case.
            var z = ZoneHooks.Indexed == null || id == null ? null
                  : ZoneHooks.Indexed.a().FirstOrDefault(
                        b => b != null && string.Equals(b.d(), id, StringComparison.OrdinalIgnoreCase));
            // An empty c() also yields null.
            return z == null || string.IsNullOrEmpty(z.c()) ? null : z.c();
        }

        /// <summary>A data file that sits in an added zone's folder, for the game to load.</summary>
        internal static bool TryFile(string id, string fileName, out string path)
        {
            path = null;
            Entry e;
            if (id == null || !added.TryGet(id, out e)) return false;
            // If fileName begins with id, that prefix is replaced by Local. For example, with id Q
            // and Local "yard", "Q_L1.uzl" becomes "yard_L1.uzl". Any other name is used as given.
            var local = fileName.StartsWith(id, StringComparison.OrdinalIgnoreCase)
                      ? e.Local + fileName.Substring(id.Length) : fileName;
            path = Path.Combine(e.Folder, local);
            // Returns true only if the file exists now, but path is set either way.
            return File.Exists(path);
        }

        /// <summary>
        /// Holds the rows Index itself created, compared by reference. Only these rows may be
        /// removed or rewritten, which keeps stock rows out of reach.
        /// </summary>
        private static readonly HashSet<bfc> indexed = new HashSet<bfc>();

        /// <summary>
        /// Rebuilds the zone list row for each added zone from the game's
        /// own, the way the game builds one of its own: copy its template
        /// (sound, vision) when it has one.
        /// </summary>
        internal static void Index(dse index)
        {
            // The list from index.a() is edited directly. Entries is read before the lock is
            // taken.
            var list = index.a();
            var now = Entries;
            lock (indexed)
            {
                // a row a mod left and didn't put back goes; a stock zone's
                // is never one of these
                list.RemoveAll(b => indexed.Contains(b)
                    && !now.Any(e => string.Equals(e.Id, b.d(), StringComparison.OrdinalIgnoreCase)));
                // Drops remembered rows that are no longer in the list, such as those just
                // removed, so the set tracks only live rows.
                indexed.RemoveWhere(b => !list.Contains(b));
                foreach (var e in now)
                {
                // a stock zone of the same id keeps its own row
                var row = list.FirstOrDefault(b =>
                    string.Equals(b.d(), e.Id, StringComparison.OrdinalIgnoreCase));
                // Only a stock row is skipped. A row from an earlier Index call is reused and
                // rewritten.
                if (row != null && !indexed.Contains(row)) continue;
                var z = row ?? new bfc(e.Id, e.Name);
                // A default row, built only to supply settings when there is no Like zone.
                var fresh = new bfc(e.Id, e.Name);
                z.d(e.Name);
                // When Like is null or names no row in the list, f, g and h come from fresh
                // instead.
                var like = e.Like == null ? null : list.FirstOrDefault(b =>
                    string.Equals(b.d(), e.Like, StringComparison.OrdinalIgnoreCase));
                z.a(like != null ? like.f() : fresh.f());
                z.b(like != null ? like.g() : fresh.g());
                z.a(like != null ? like.h() : fresh.h());
                // Only new rows are appended and remembered; an existing row was already edited in
                // place.
                if (row == null) { list.Add(z); indexed.Add(z); }
                Log.Write("zones: " + e.Mod.Id + (row == null ? " adds zone " : " updates zone ")
                    + e.Id + " (" + e.Name + ")" + (like != null ? " (like " + like.d() + ")" : ""));
                }
            }
        }

        /// <summary>A zone's file in the save's store, by its part of the name.</summary>
        private static string Item(string zone, string part)
        {
            // The whole name is lowercased, so Export, Import and the store all see one spelling,
            // whatever the case of zone.
            return (System.IO.Path.Combine(d5x.x, zone) + part).ToLowerInvariant();
        }
        /// <summary>
        /// The three store files a pack carries, in the order Export writes them.
        /// </summary>
        private static readonly string[] Parts = { "_L1.uzl", ".uzdm", ".ap" };
        /// <summary>
        /// Looked up once by reflection. It is null when d6f or its arr(bool) is absent, and Export
        /// then skips that call.
        /// </summary>
        private static readonly MethodInfo StoreCurrent =
            typeof(cnk).Assembly.GetType("d6f") == null ? null
            : typeof(cnk).Assembly.GetType("d6f").GetMethod("arr", BindingFlags.Instance | BindingFlags.Public,
                                                            null, new[] { typeof(bool) }, null);

        /// <summary>
        /// A zone's files from the save's store, as one pack; the zone being
        /// played is stored first. Null when one of the files is missing.
        /// </summary>
        public static byte[] Export(string zoneId)
        {
            if (string.IsNullOrEmpty(zoneId)) return null;
            // The arr(false) call happens only for the zone being played, and only when the method
            // was found.
            if (string.Equals(zoneId, World.ZoneId, StringComparison.OrdinalIgnoreCase)
                && StoreCurrent != null)
                StoreCurrent.Invoke(bpo.GetService<cnk>(), new object[] { false });
            var store = bmg.b();
            // Name and the store key are the same lowercased string.
            var files = Parts.Select(p => new { Name = Item(zoneId, p),
                Data = store.d(Item(zoneId, p)) }).ToList();
            // A pack holds all three files or none; a single missing part gives null.
            if (files.Any(f => f.Data == null)) return null;
            using (var ms = new System.IO.MemoryStream())
            {
                using (var w = new System.IO.BinaryWriter(ms))
                {
                    // Pack layout: the zone id, the file count, then for each file its name, a
                    // flag byte, a length and that many bytes.
                    w.Write(zoneId); w.Write(files.Count);
                    foreach (var f in files)
                    {
                        w.Write(f.Name);
                        // The nullable d is written as 1 for true, 0 for false and 2 for null, and
                        // Import maps these back.
                        w.Write(f.Data.d.HasValue
                                ? (byte)(f.Data.d.Value ? 1 : 0) : (byte)2);
                        w.Write((int)f.Data.c);
                        // Writes c bytes of a, starting at offset b, rather than the whole array.
                        w.Write(f.Data.a, (int)f.Data.b, (int)f.Data.c);
                    }
                    w.Flush();
                    return ms.ToArray();
                }
            }
        }

        /// <summary>
        /// Puts a zone's pack into the save's store. Refuses the zone being
        /// played and a file that is not the pack's zone's.
        /// </summary>
        public static bool Import(byte[] data)
        {
            if (data == null) return false;
            // A truncated pack throws EndOfStreamException from the reader instead of returning
            // false.
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data)))
            {
                var zone = r.ReadString();
                // The zone being played is refused before anything is written.
                if (string.IsNullOrEmpty(zone)
                    || string.Equals(zone, World.ZoneId, StringComparison.OrdinalIgnoreCase))
                    return false;
                var n = r.ReadInt32();
                var store = bmg.b();
                for (var i = 0; i < n; i++)
                {
                    var name = r.ReadString();
                    var way = r.ReadByte();
                    var len = r.ReadInt32();
                    var blob = r.ReadBytes(len);
                    // Each name must be one of this zone's lowercased store names, compared
                    // ordinally. A bad name stops the loop, but files stored on earlier passes
                    // stay in the store.
                    if (!Parts.Any(p => string.Equals(name, Item(zone, p),
                                                      StringComparison.Ordinal)))
                        return false;
                    // A flag of 2 becomes null, 1 becomes true, and any other value becomes false.
                    store.a(name, blob, 0, blob.Length,
                            way == 2 ? null : (bool?)(way == 1));
                }
                // The size is in whole KB by integer division; for example, a 3000-byte pack logs
                // 2 KB.
                Log.Write("zones: imported " + zone + " (" + data.Length / 1024 + " KB)");
                return true;
            }
        }

        /// <summary>The zone a pack is of, without importing it.</summary>
        public static string ZoneOf(byte[] data)
        {
            // Reads only the leading string that Export writes; the rest of the pack is not
            // checked.
            if (data == null) return null;
            using (var r = new System.IO.BinaryReader(new System.IO.MemoryStream(data)))
                return r.ReadString();
        }
    }
}
