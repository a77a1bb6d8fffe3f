/*
 * Gives mods one static entry point into the running game's current room, using the game's own
 * services and, where members are not public, reflection looked up once into static fields.
 * Placements are the central record: a list of Placement descriptions, a map of ids to owning
 * mods, and a map of ids to the entity each one produced. Place records a placement and spawns it,
 * SpawnPlacements turns records into entities when a room comes in, and Apply lays the requested
 * name, side, dialogue, store and setup over what the blueprint gave. Room changes go through
 * PackFollowers before and UnpackFollowers after, RemovePlaced and PutBack take placed characters
 * out of a room and return them, and ForgetAll and Forget clear what belongs to an old game or
 * room. FollowTick, run each tick, keeps followers near their leaders, while LayerDrawn and
 * WorldDone, run by the draw hook, build the visible list and screen bounds once a caller has
 * asked for them.
 */
namespace UnderRailWorks
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using UnderRailWorks.Internal;

    /// <summary>The world itself: characters, objects, placements, followers, travel.</summary>
    public static class World
    {
        /// <summary>
        /// Cache behind Blueprints; null until its first read.
        /// </summary>
        private static System.Collections.Generic.List<string> blueprints;

        /// <summary>
        /// Counter behind every spawn: and object: id; it is only ever incremented, never reset in
        /// this class.
        /// </summary>
        private static int spawned;

        /// <summary>
        /// Instance members of any visibility, combined into the reflected lookups below.
        /// </summary>
        private const System.Reflection.BindingFlags Inst = (
        System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public) 
            | System.Reflection.BindingFlags.Instance;

        /// <summary>
        /// Off until Visible or ScreenBoundsOf is read; while it is off, the draw hooks record
        /// nothing.
        /// </summary>
        private static bool tracking;

        /// <summary>
        /// Every placement record, permanent and temporary, in the order placed; most changes to it
        /// happen under a lock on the list itself.
        /// </summary>
        private static readonly System.Collections.Generic.List<Placement> placements 
            = new System.Collections.Generic.List<Placement>();

        /// <summary>
        /// Placement id to the entity it put in a room. An entry can outlive its entity's place in
        /// a room, which is why the lookups also test ag().
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, c5x> placed 
            = new System.Collections.Generic.Dictionary<string, c5x>();

        /// <summary>
        /// Found as m_t, else t, on ci3; Hovered and HoveredTile read the world view from the hud
        /// through it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo WorldViewField 
            = typeof(ci3).GetField("m_t", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) 
                ?? typeof(ci3).GetField("t", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Placement id to owning mod id, the empty string for no owner; it decides whether a
        /// repeated id is a replacement or a collision.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, string> placementOwners 
            = new System.Collections.Generic.Dictionary<string, string>();

        /// <summary>
        /// Filled by PackFollowers before a room change and emptied by UnpackFollowers after it.
        /// </summary>
        private static readonly System.Collections.Generic.List<UnderRailWorks.World.Traveller> travelling 
            = new System.Collections.Generic.List<UnderRailWorks.World.Traveller>();

        /// <summary>
        /// Follower entity to its Follow, registered with PerGame under the name followers.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<b0b, UnderRailWorks.World.Follow> followers 
            = PerGame.Track(new System.Collections.Generic.Dictionary<b0b, UnderRailWorks.World.Follow>(), "followers");

        /// <summary>
        /// Ids taken away by DespawnPlaced; SpawnPlacements skips them until Place removes the id
        /// again or a newly loaded room clears the set.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> despawned 
            = new System.Collections.Generic.HashSet<string>();

        public static readonly Hook<System.Action<ObjectUse>> ObjectUsed 
            = new Hook<System.Action<ObjectUse>>("World.ObjectUsed");

        /// <summary>
        /// Looked up by name in cnk's assembly; null when absent, which leaves BuildBody null and
        /// makes SpawnFromCharacterFile return null.
        /// </summary>
        private static readonly System.Type GameType = typeof(cnk).Assembly.GetType("d6f");

        /// <summary>
        /// The non-public instance a(au2) of GameType, which SpawnFromCharacterFile invokes to
        /// build a body from a sheet.
        /// </summary>
        private static readonly System.Reflection.MethodInfo BuildBody = GameType == null ? null 
            : GameType.GetMethod("a", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, 
                null, new System.Type[] { typeof(au2) }, null);

        private static readonly System.Reflection.MethodInfo AddEntityToArea = typeof(aud).GetMethod("a", 
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, 
            null, new System.Type[] { typeof(b0b) }, null);

        private static readonly System.Reflection.PropertyInfo LocationProp = typeof(b0b).GetProperty("Location");

        private static readonly System.Reflection.PropertyInfo FacingProp = typeof(b0b).GetProperty("VisualDirection");

        /// <summary>
        /// The two-argument bt4 constructor whose first parameter is a string; SpawnPlacements
        /// calls it with an area name and a Vector3.
        /// </summary>
        private static readonly System.Reflection.ConstructorInfo LocationCtor = typeof(bt4).GetConstructors()
            .First(c => c.GetParameters().Length == 2 && c.GetParameters()[0].ParameterType == typeof(string));

        private static readonly System.Reflection.MethodInfo AddToArea = typeof(aud).GetMethod("a", 
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, 
            null, new System.Type[] { typeof(b0b) }, null);

        /// <summary>
        /// FileSheet through FileDlcs map ajk's own fields a to e; WriteSheet sets all five,
        /// SpawnFromCharacterFile reads only FileSheet.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo FileSheet 
            = typeof(ajk).GetField("a", Inst | System.Reflection.BindingFlags.DeclaredOnly);

        internal static readonly System.Reflection.FieldInfo FileVersion 
            = typeof(ajk).GetField("b", Inst | System.Reflection.BindingFlags.DeclaredOnly);

        internal static readonly System.Reflection.FieldInfo FileDate 
            = typeof(ajk).GetField("c", Inst | System.Reflection.BindingFlags.DeclaredOnly);

        internal static readonly System.Reflection.FieldInfo FileDifficulty 
            = typeof(ajk).GetField("d", Inst | System.Reflection.BindingFlags.DeclaredOnly);

        internal static readonly System.Reflection.FieldInfo FileDlcs 
            = typeof(ajk).GetField("e", Inst | System.Reflection.BindingFlags.DeclaredOnly);

        internal static readonly System.Reflection.MethodInfo ReadFile = typeof(ajk).GetMethod("a", 
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, 
            null, new System.Type[] { typeof(string) }, null);

        internal static readonly System.Reflection.MethodInfo WriteFile = typeof(ajk).GetMethod("b", 
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance, 
            null, new System.Type[] { typeof(string) }, null);

        /// <summary>
        /// Found as m_m on amc, else as the first field typed IProvider&lt;efk&gt;; when null,
        /// SpawnFromCharacterFile refuses.
        /// </summary>
        internal static readonly System.Reflection.FieldInfo SheetProvider 
            = typeof(amc).GetField("m_m", Inst) 
                ?? typeof(amc).GetFields(Inst).FirstOrDefault(f => f.FieldType == typeof(Ouroboros.Common.IProvider<efk>));

        /// <summary>
        /// cae's own h(Guid); when it is absent, a body from a file keeps the id it was built with.
        /// </summary>
        private static readonly System.Reflection.MethodInfo SetEntityId = typeof(cae).GetMethod("h", 
            Inst | System.Reflection.BindingFlags.DeclaredOnly, null, new System.Type[] { typeof(System.Guid) }, null);

        /// <summary>
        /// Found as m_c, else as a Guid field named c, on efk; it is used only as a gate for the
        /// unique-id check in SpawnFromCharacterFile.
        /// </summary>
        private static readonly System.Reflection.FieldInfo UidField 
            = typeof(efk).GetField("m_c", Inst | System.Reflection.BindingFlags.DeclaredOnly) 
                ?? typeof(efk).GetFields(Inst | System.Reflection.BindingFlags.DeclaredOnly)
                    .FirstOrDefault(f => f.Name == "c" && f.FieldType == typeof(System.Guid));

        /// <summary>
        /// The field g declared on c5x that SetPlayerFlag reads and writes as an e2b.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Flags 
            = typeof(c5x).GetField("g", Inst | System.Reflection.BindingFlags.DeclaredOnly);

        private static readonly System.Reflection.FieldInfo Footprint 
            = typeof(b0b).GetFields(Inst | System.Reflection.BindingFlags.DeclaredOnly)
                .FirstOrDefault(f => f.Name == "z" && f.FieldType == typeof(System.Nullable<Microsoft.Xna.Framework.Vector2>));

        public static readonly Microsoft.Xna.Framework.Color AreaExitColor = new Microsoft.Xna.Framework.Color(0, 0, 150);

        public static readonly Microsoft.Xna.Framework.Color ZoneExitColor = new Microsoft.Xna.Framework.Color(150, 0, 0);

        /// <summary>
        /// Non-player characters drawn so far in the current frame; a set, so a character drawn in
        /// many layers is listed once.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<b0b> drawing = new System.Collections.Generic.HashSet<b0b>();

        /// <summary>
        /// The characters of the last completed frame, read-only, replaced whole by WorldDone.
        /// </summary>
        private static System.Collections.Generic.IList<UnderRailWorks.Character> visible = new Character[0];

        /// <summary>
        /// Screen bounds gathered during the current frame, keyed by entity.
        /// </summary>
        private static System.Collections.Generic.Dictionary<b0b, Microsoft.Xna.Framework.Rectangle> boundsNow 
            = new System.Collections.Generic.Dictionary<b0b, Microsoft.Xna.Framework.Rectangle>();

        /// <summary>
        /// Bounds of the last completed frame, which ScreenBoundsOf answers from.
        /// </summary>
        private static System.Collections.Generic.Dictionary<b0b, Microsoft.Xna.Framework.Rectangle> boundsLast 
            = new System.Collections.Generic.Dictionary<b0b, Microsoft.Xna.Framework.Rectangle>();

        /// <summary>Every blueprint the game can spawn, by its path under the game's data.
        /// Read once and kept.</summary>
        public static System.Collections.Generic.IList<string> Blueprints {
            get {
                // The cache is filled on the first read and not refreshed here; ToList hands each
                // caller a new copy, so changing the returned list never changes the cache.
                return System.Linq.Enumerable.ToList(blueprints 
                    ?? (UnderRailWorks.World.blueprints = UnderRailWorks.DataFiles.Under(System.IO.Path.Combine(
                            "meta", 
                            System.IO.Path.Combine("playfield", System.IO.Path.Combine("blueprints", "locale"))), 
                        ".upeb")));
            }
        }
        
        // The creature blueprint whose file name is the name's letters and digits, lower-cased.
        // Null when there is no such blueprint.
        internal static string BlueprintFor(string name) {
            if (string.IsNullOrEmpty(name)) {
                return null;
            }

            // Only letters and digits survive, then lower-cased: "Rat-Man 2" becomes "ratman2".
            string key = new string(name.Where(System.Char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
            // Only entries whose path starts with creatures, ignoring case, are looked at; the
            // first whose last path segment equals the key wins, so with two matches the earlier
            // one in Blueprints is returned.
            return Blueprints
				.Where(b => b.StartsWith("creatures", StringComparison.OrdinalIgnoreCase))
                .FirstOrDefault(b => string.Equals(System.IO.Path.GetFileName(b), key, StringComparison.OrdinalIgnoreCase));
        }
        
        /// <summary>Every living character in the current room.</summary>
        public static System.Collections.Generic.IList<Character> Characters {
            get {
                // A new list on every read; it is empty when there is no current zone or its j()
                // is null, and null rooms or rooms whose d() is null are passed over.
                System.Collections.Generic.List<Character> cs = new System.Collections.Generic.List<Character>();
                c1a zone = UnderRailWorks.Areas.CurrentZone();
                if (zone == null || zone.j() == null) {
                    return cs;
                }
                foreach (aud room in zone.j()) {
                    if (room == null || room.d() == null) {
                        continue;
                    } 
                    foreach (b0b entity in room.d()) {
                        // An entity counts as a character when it is a c5x carrying an amc aspect;
                        // the player is among them, and the dead are left out.
                        if (entity is c5x && entity.GetAspect<amc>() != null) {
                            Character c = Character.Of(entity);
                            if (!c.IsDead) {
                                cs.Add(c);
                            }
                        }       
                    }
                }
                return cs;
            }
        }
        
        /// <summary>The characters standing within radius tiles of a point, nearest first</summary>
        /// <param name="at">the point</param>
        /// <param name="radius">its radius</param>
        /// <returns>the characters</returns>
        public static System.Collections.Generic.IList<Character> CharactersNear(
        Microsoft.Xna.Framework.Vector3 at, float radius) {
            // Distance uses X and Y only, so height is ignored, and the radius is inclusive: from
            // (0,0), a character at (3,4) is 5 away and is kept with radius 5. OrderBy is stable,
            // so ties keep the order of Characters.
            return Characters
                .Select((Character c) =>new
                { 
                    c = c, 
                    d = Microsoft.Xna.Framework.Vector2.Distance(
                        new Microsoft.Xna.Framework.Vector2(c.Position.X, c.Position.Y),
                        new Microsoft.Xna.Framework.Vector2(at.X, at.Y))
                 })
                .Where(x => x.d <= radius)
                .OrderBy(x => x.d)
                .Select(x => x.c)
                .ToList();
        }
        
        /// <summary>The living character under the cursor in the world view. Null when it points at
        /// an object or the ground.</summary>
        public static Character Hovered {
            get {
                var hud = Hud.Current;
                // Without a hud, or when the field holds no dnn, there is no hovered character.
                dnn view = hud == null ? null : WorldViewField.GetValue(hud) as dnn;
                b0b who = view == null ? null : view.an2();
                // Whatever an2() returns must pass the same test Characters uses, a c5x with an
                // amc aspect, and a dead one gives null.
                if (!(who is c5x) || who.GetAspect<amc>() == null) {
                    return null;
                }

                Character c = Character.Of(who);
                return c.IsDead ? null : c;
            }
        }

        /// <summary>When this room came in - DateTime.MinValue if it is not loaded yet.</summary>
        public static System.DateTime ZoneLoadedAt { get; internal set; }

        /// <summary>Every area the room is divided into</summary>
        /// <returns>are the areas</returns>
        public static System.Collections.Generic.IList<Area> ZoneAreas {
            get {
                c1a zone = UnderRailWorks.Areas.CurrentZone();
                // Area.Of may give null for a room, and those are dropped, so the list can be
                // shorter than the zone's room collection.
                return zone == null || zone.j() == null ? new List<Area>()
                    : zone.j().Select(Area.Of).Where(a => a != null).ToList();
            }
        }

        /// <summary>The tile under the cursor, whatever is standing there - null off the map</summary>
        public static Microsoft.Xna.Framework.Point? HoveredTile {
            get {
                var hud = Hud.Current;
                dnn view = hud == null ? null : WorldViewField.GetValue(hud) as dnn;
                ak1 hit = view == null ? null : view.an1();
                // With no hud, no view or nothing hit, an empty Point? comes back; otherwise the
                // hit's n() value.
                return hit == null ? new Microsoft.Xna.Framework.Point?() : hit.n();
            }
        }

        /// <summary>Everything in the room that holds loose things - inventory bags, dumpsters,
        /// closets, piles on the floor.</summary>
        public static System.Collections.Generic.IList<Container> Containers {
            get {
                System.Collections.Generic.List<Container> cs = new System.Collections.Generic.List<Container>();
                c1a zone = UnderRailWorks.Areas.CurrentZone();
                if (zone == null || zone.j() == null) {
                    return cs;
                }

                foreach (aud room in zone.j()) {
                    if (room == null || room.d() == null) {
                        continue;
                    } 
                    foreach (b0b item in room.d()) {
                        // Only a bim aspect that is also a c7j counts, and characters are not
                        // filtered out, so a character with such an aspect is listed too; each
                        // aspect gets its own Container.
                        var storage = item is c5x ? ((b0b)item).GetAspect<bim>() as c7j 
                            : null;
                        if (storage != null) {
							cs.Add(new Container(storage));
						}
                    }
                }
                return cs;
            }
        }

        /// <summary>The current room's name: its name id if it has one, else its blueprint name.</summary>
        public static string ZoneId {
            get {
                // Null when the cnk service, its aqu() or that value's c() is missing; otherwise
                // the string from c().b().
                cnk gd = bpo.GetService<cnk>();
                if (gd == null || gd.aqu() == null || gd.aqu().c() == null) {
                    return null;
                }

                return gd.aqu().c().b();
            }
        }

        /// <summary>Take back every placement a mod owns, whatever room they were in.</summary>
        internal static void ForgetPlacements(string mod) {
            // Owners are matched ignoring case, so "MyMod" and "mymod" are one mod. The ids are
            // collected into a list first, since the dictionary cannot change while it is being
            // enumerated.
            var ids = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(placementOwners,
				(System.Collections.Generic.KeyValuePair<string, string> kv) => string.Equals(kv.Value, 
				mod, System.StringComparison.OrdinalIgnoreCase)),
				(System.Collections.Generic.KeyValuePair<string, string> kv)=> kv.Key));
            foreach (string id in ids) {
                placementOwners.Remove(id);
            }

			// Only the records and their ownership go, so the placements are not spawned again;
			// entities already standing in a room stay, and their entries in placed are kept.
			lock (placements) {
				placements.RemoveAll((Placement p) => ids.Contains(p.Id));
			}
        }

        /// <summary>Put a character in a room. It appears whenever the room is entered and its
        /// condition holds. Returns false (and reports) when the id is already taken by another mod.</summary>
        /// <param name="mod">The mod placing it - a collision is a problem on its page</param>
        /// <param name="p">the placement</param>
        /// <returns>whether it succeeded</returns>
        /// <exception cref="System.ArgumentException">when there is nothing to place</exception>
        public static bool Place(WorksMod mod, Placement p) {
            if (mod == null) {
				throw new System.ArgumentNullException("mod");
			}
            
            // Every mod placement is owned under the mod's Id; the string overload does the work.
            return Place(mod.Id, p);
        }

        internal static bool Place(string owner, Placement p) {
            // The refusal comes before the argument checks, so an incomplete placement is not
            // reported while Simulation refuses.
            if (Simulation.Refuses("World.Place")) {
                return false;
            }

            if (p == null || p.Id == null || p.Zone == null || p.Blueprint == null) {
                throw new System.ArgumentException("a placement needs Id, Zone and Blueprint");
            }

            // A null owner becomes the empty string, which the collision message shows as another
            // mod.
            owner = owner ?? string.Empty;
            // Ids are compared exactly but owners ignoring case: the same mod placing an id again
            // passes and replaces it, while another owner is reported through ModProblems and the
            // first placement is kept. Owner b re-using an id held by a gets "placement x: a
            // placed one with that id (prefix ids with the mod's id): a's stays".
            if (placementOwners.TryGetValue(p.Id, out string claimed)
					&& !string.Equals(claimed, owner, StringComparison.OrdinalIgnoreCase)) {
                ModProblems.ContentError(owner, "placement " + p.Id + ": " 
                        + (claimed.Length == 0 ? "another mod" : claimed) 
                        + " placed one with that id (prefix ids with the mod's id): " 
                        + (claimed.Length == 0 ? "its" : claimed + "'s") + " stays", true);
                return false;
            }

			// Ownership is recorded before the list changes; the list is also changed under the
			// same lock by ForgetPlacements, DespawnPlaced, Adopt, ForgetAll and Forget.
			placementOwners[p.Id] = owner;
			lock (placements) {
			    // Re-placing an id replaces it.
			    placements.RemoveAll(x => x.Id == p.Id);
				placements.Add(p);
			}

			// A character removed from this one earlier comes back when placed again.
			despawned.Remove(p.Id);
            // A placement for the room the player is in spawns at once; any other room gets it
            // when SpawnPlacements runs for that room. Room ids match ignoring case.
            if (string.Equals(ZoneId, p.Zone, StringComparison.OrdinalIgnoreCase)) {
                SpawnPlacements(UnderRailWorks.Areas.CurrentZone(), p.Zone);   
			}
            return true;
        }
        
        /// <summary>Put a hostile character where the player is, in their room</summary>
        /// <param name="blueprint">the blueprint</param>
        /// <param name="x">positon - north</param>
        /// <param name="y">positon - east</param>
        /// <param name="hostile">whether to attack enemies</param>
        /// <returns>the character, once it exists</returns>
        internal static Character Spawn(string blueprint, int x, int y, bool hostile) {
            // hostile maps to Side.Hostile, anything else to Side.Neutral.
            return Spawn(blueprint, x, y, hostile ? Side.Hostile : Side.Neutral);
        }

        /// <summary>Put a character where the player is, in their room</summary>
        /// <param name="blueprint">the blueprint</param>
        /// <param name="x">positon - north</param>
        /// <param name="y">positon - east</param>
        /// <param name="side">Which side it stands on - Neutral fights nobody, Ally fights what
        /// the player fights, Hostile what stands against the player.</param>
        /// <returns>the character, once it exists</returns>
        public static Character Spawn(string blueprint, int x, int y, Side side) {
            Character p = Player;
            // Null when there is no Player or it has no Area; Player may be the acting party
            // member rather than the player's own character.
            return p == null || p.Area == null ? null : Spawn(blueprint, p.Area, x, y, side);
        }
        
		/// <summary>Put a character somewhere specific</summary>
		/// <param name="blueprint">the blueprint</param>
		/// <param name="area">its area</param>
		/// <param name="x">position - north</param>
		/// <param name="y">position - east</param>
		/// <param name="side">its side</param>
		/// <returns>are the character</returns>
		public static Character Spawn(string blueprint, Area area, int x, int y, Side side, int facing = -1) {
			if (Simulation.Refuses("World.Spawn")) {
                return null;
            }

            string zone = ZoneId;
            c1a current = UnderRailWorks.Areas.CurrentZone();
            // The area must belong to the current zone: its Game's i() has to be the current c1a,
            // so areas of rooms that are not loaded are refused.
            if (zone == null || area == null || current == null || area.Game.i() != current) {
                return null;
            }

            // Ids come from the shared counter, which also numbers object:, adopted and travelling
            // placements; the first call in a session gives spawn:1.
            string id = "spawn:" + (spawned = spawned + 1);
            // Friendly is true only for Side.Neutral, but because Side is always set here, Apply
            // takes the SetSide branch and never reads Friendly for these.
            var item = new Placement() {
                Id = id, 
                Zone = zone, 
                Area = area.Name, 
                X = x, 
                Y = y, 
                Blueprint = blueprint, 
                Friendly = side == Side.Neutral, 
                Side = new Side?(side), 
                Facing = facing, 
                Temporary = true
            };
            // Place spawns it immediately, since Zone equals the current ZoneId; it is owned by
            // whatever ModScope.Current holds at the time of the call.
            UnderRailWorks.World.Place(UnderRailWorks.Internal.ModScope.Current, item);
            // The condition is set only after the spawn: Place has already put the character in
            // the room, and a condition that is never true keeps SpawnPlacements from making
            // another one when the room is entered again.
            item.When = Condition.Code(() => {return false;});
			// Null when nothing was recorded under the id, as when SpawnPlacements logged no
			// blueprint or no area.
			return UnderRailWorks.World.Placed(id);
		}
        
        /// <summary>Put an object in an area of the current room. Characters are refused
        /// (World.Spawn places those).</summary>
        /// <param name="at">its position</param>
        /// <param name="blueprint">the blueprint</param>
        /// <param name="area">its area</param>
        /// <param name="blocking">whether it blocks movement</param>
        /// <returns>the object - its API - or null when the room is not there</returns>
        public static WorldObject SpawnObject(string blueprint, Area area, Microsoft.Xna.Framework.Vector3 at, 
        bool blocking = true) {
            if (string.IsNullOrEmpty(blueprint) || Simulation.Refuses("World.SpawnObject")) {
                return null;
            }

            string zone = ZoneId;
            c1a current = UnderRailWorks.Areas.CurrentZone();
            if (zone == null || area == null || current == null || area.Game.i() != current) {
                return null;
            }

            // Same counter as spawn:, with its own prefix. X and Y hold the floored tile, (3.7,
            // 2.2, 0) giving 3,2, while At keeps the exact point, which SpawnPlacements uses for
            // the location instead of X and Y.
            string id = "object:" + (spawned = spawned + 1);
            var item = new Placement() {
                Id = id, 
                Zone = zone, 
                Area = area.Name, 
                X = (int)System.Math.Floor(at.X), 
                Y = (int)System.Math.Floor(at.Y), 
                At = new Microsoft.Xna.Framework.Vector3?(at), 
                Blueprint = blueprint, 
                Friendly = false, 
                Temporary = true
            };
            Place(UnderRailWorks.Internal.ModScope.Current, item);
            // As in Spawn, the never-true condition comes after the immediate spawn, so the object
            // is not made again when the room is re-entered.
            item.When = Condition.Code(() => { return false; });
            // No entity, or one whose ag() is null, means nothing stands in the room, and null is
            // returned.
            if (!placed.TryGetValue(id, out c5x e) || ((b0b)e).ag() == null) {
                return null;
            }

            // A character is not an object: it is taken out again.
            if (((b0b)e).GetAspect<amc>() != null) {
                // DespawnPlaced forgets the record and marks the id as taken away, so
                // SpawnPlacements does not make it again.
                World.DespawnPlaced(e, out bool here);
                Log.Write("world: SpawnObject: " + blueprint + " is a character (World.Spawn places those)");
                return null;
            }

            // For a non-blocking object a new bjp is handed to the entity; blocking objects keep
            // what the blueprint gave them.
            if (!blocking) {
                ((b0b)e).a(new bjp());
            }
            return new WorldObject(e);
        }

        /// <summary>Put a non-blocking object on a tile of the player's area, centred on it</summary>
        public static WorldObject SpawnObject(string blueprint, Microsoft.Xna.Framework.Point tile) {
            Character player = Player;
            Area area = player == null ? null : player.Area;
            if (area == null) {
                return null;
            }

            // The tile's own corner is passed first with blocking off; the position is corrected
            // below once the entity and its span are known.
            var made = SpawnObject(blueprint, area, new Microsoft.Xna.Framework.Vector3(tile.X, tile.Y, 0f), 
                    blocking: false);
            // Example: a span of (2,1) on tile (5,7) moves it to (4.5, 7.0), keeping the Z the
            // entity already had.
            if (made != null) {
                // Its position is a corner of its footprint: the footprint is centred on the tile.
                var span = ((b0b)made.Entity).ai();
                ((b0b)made.Entity).acs(new Microsoft.Xna.Framework.Vector3(tile.X + 0.5f - span.X / 2, 
                    tile.Y + 0.5f - span.Y / 2, 
                    ((b0b)made.Entity).acr().Z));
            }

            return made;
        }

        /// <summary>Record a character the script never placed as a temporary placement of the
        /// current room, so it is kept track of like one.</summary>
        internal static void Adopt(Character c, string name) {   
			// Nothing is recorded unless the entity is a c5x and both a current room id and an
			// area are known.
			c5x ch = c.Entity as c5x;
			string zone = ZoneId;
			Area area = c.Area;
			if (ch == null || zone == null || area == null) {
				return;
			}
			// The record skips placementOwners and Simulation: it goes straight into the list and
			// into placed, and no new entity is made.
			string id = "spawn:" + (spawned = spawned + 1);
			// Blueprint holds the name passed in, for bodies from files "sheet:" plus the sheet's
			// name, not a path from Blueprints.
			Placement arrived = new Placement() {
				Id = id, 
				Zone = zone, 
				Area = area.Name, 
				X = (int)c.Position.X, 
				Y = (int)c.Position.Y, 
				Blueprint = name, 
				Temporary = true, 
				Friendly = false
			};
			// Never true: the entity already exists, so SpawnPlacements must never make a second
			// one.
			arrived.When = Condition.Code(() => { return false; });
            lock (placements) {
				placements.Add(arrived);
			}
			// Mapping the id to the existing entity is what lets Placed, PlacementOf and Despawn
			// treat it like a spawned placement.
			placed[id] = ch;  
        }

        /// <summary>Before a room change: record the followers that travel with the player, so
        /// they can be brought along.</summary>
        internal static void PackFollowers() {
            // Any earlier pack that was never unpacked is dropped here.
            travelling.Clear();
            var followers = World.followers.Values.ToList();
            foreach (var follow in followers) {
                // Dead followers, those that do not travel, and those led by anyone but the
                // player's character are skipped.
                if (!follow.Travels || follow.Who.IsDead || follow.Leader == null 
                || !follow.Leader.IsPlayer) {
                    continue; // only the followers of the player that travel join the procession
                }

                // Only a follower with a placement record can be rebuilt, since the record's
                // blueprint and settings are what UnpackFollowers spawns again.
                Placement record = PlacementOf(follow.Who.Entity);
                if (record == null) {
                    continue; // not one this mod put here: it has no record to send ahead
                }

                // Health and follow distance are captured now, while the old entity still exists;
                // Old keeps the old Character for FollowerArrived handlers.
                travelling.Add(new Traveller() { 
                    From = record, 
                    Name = follow.Who.Name, 
                    Health = follow.Who.Health, 
                    Distance = follow.Distance, 
                    Old = follow.Who
                });
            }

            if (travelling.Count > 0) {
                Log.Write("follow: " + travelling.Count + " follower(s) come along");
            }
        }

        /// <summary>After a room change: place the recorded followers on free tiles near the player,
        /// as they were, and have them follow again.</summary>
        internal static void UnpackFollowers() {
            // The list is copied and cleared first, so the same followers are never unpacked
            // twice, even when this call fails partway.
            var going = travelling.ToList();
            travelling.Clear();
            Character lead = Player;
            // Without a player after the change, the packed followers are lost, since the list was
            // already cleared.
            if (lead == null || going.Count == 0) {
                return;
            }

            Microsoft.Xna.Framework.Vector3 at = lead.Position;
            // Free tiles within radius 3 of the player's rounded position, sorted by Manhattan
            // distance from the exact position; the nearest is skipped, so followers start one
            // step further out.
            var tiles = World.FreeTilesNear((int)System.Math.Round(at.X), (int)System.Math.Round(at.Y), 3)
                .OrderBy(t => System.Math.Abs(t.X - at.X) + System.Math.Abs(t.Y - at.Y))
                .Skip(1).ToList();
            // Followers are matched to tiles in order; when there are more followers than tiles,
            // the rest are not placed and are lost.
            for (int i = 0; i < going.Count && i < tiles.Count; i++) {
                Traveller who = going[i];
                string id = "spawn:" + (spawned = spawned + 1);
                var item = new Placement() { 
                    Id = id, 
                    Zone = UnderRailWorks.World.ZoneId, 
                    Area = lead.Area.Name, 
                    X = tiles[i].X, 
                    Y = tiles[i].Y, 
                    Blueprint = who.From.Blueprint, 
                    Name = who.From.Name, 
                    Friendly = who.From.Friendly, 
                    Side = who.From.Side, 
                    Setup = who.From.Setup, 
                    Dialog = who.From.Dialog, 
                    Store = who.From.Store, 
                    OnUse = who.From.OnUse, 
                    Temporary = true
                };
                // Each follower becomes a new temporary placement in the new room, copying the old
                // record's blueprint, name, side, setup, dialogue, store and use handler; Place
                // spawns it at once because its Zone is the current ZoneId.
                Place(UnderRailWorks.Internal.ModScope.Current, item);
                // The never-true condition stops the room from spawning it again on a later entry.
                item.When = Condition.Code(() => { return false; });
                Character r = Placed(id);
                if (r == null) {
                    continue;
                }
                
                try {
                    // Health is set to the remembered value but never above the new body's
                    // MaxHealth: 80 remembered with a maximum of 60 gives 60. Any failure is
                    // ignored, leaving the blueprint's health.
                    r.Health = System.Math.Min(r.MaxHealth, who.Health);
                }
                catch { }
                
                // Following again with travels set, so the follower comes along on the next room
                // change as well.
                SetFollow(r, lead, who.Distance, true);
                Log.Write("follow: " + who.Name + " arrived with the player");
                // The arrival object is built only when some handler is registered.
                if (Party.FollowerArrived.Any) {
                    Character froot = r;
                    var arrived = new FollowerArrival() { Follower = froot, Old = who.Old };
                    Party.FollowerArrived.Run((Action<FollowerArrival> h) => { h(arrived); });
                }
            }
        }

        // A character following another: how near it keeps, whether it travels along, and what
        // it was last ordered towards.
        private sealed class Follow {
            public Character Who;
            public Character Leader;
            public int Distance;
            public bool Travels;
            /// <summary>
            /// Seconds left until the next check; FollowTick counts it down and sets it back to 0.5
            /// at each check.
            /// </summary>
            public double Wait;
            /// <summary>
            /// The leader's position when the follower was last sent; null when no order is pending
            /// or the follower has caught up.
            /// </summary>
            public System.Nullable<Microsoft.Xna.Framework.Vector3> OrderedFor;
            /// <summary>
            /// The follower's position at the previous check, used to tell whether it has moved.
            /// </summary>
            public Microsoft.Xna.Framework.Vector3 LastSeen;
            /// <summary>
            /// Checks in a row in which the follower moved no more than 0.05; set back to 0 when it
            /// moves.
            /// </summary>
            public int Still;
        }
        
        /// <summary>
        /// A snapshot of one travelling follower, taken by PackFollowers before the old room goes
        /// away and used by UnpackFollowers to rebuild it.
        /// </summary>
        private sealed class Traveller {
            public Placement From;
            public string Name;
            public float Health;
            public int Distance;
            public Character Old;
        }

        /// <summary>
        /// Compares by identity, so DetachHandlers visits each object once even when a type
        /// overrides Equals or GetHashCode; RuntimeHelpers.GetHashCode gives the identity hash.
        /// </summary>
        private sealed class ReferenceEquality : System.Collections.Generic.IEqualityComparer<object> {
            internal static readonly ReferenceEquality Instance = new ReferenceEquality();

            public new bool Equals(object x, object y) {
                return object.ReferenceEquals(x, y);
            }

            public int GetHashCode(object o) {
                return RuntimeHelpers.GetHashCode(o);
            }
        }
        

        /// <summary>Make a character follow another: when it falls behind, it goes to a free tile
        /// near the leader. A null leader stops the following.</summary>
        internal static void SetFollow(Character who, Character leader, int distance, bool travels = false) {
			// Without an entity there is no key to file the follow under.
			if (who == null || who.Entity == null) {
				return;
			}

			if (leader == null) {
				followers.Remove(who.Entity);
				return;
			} 

			// One entry per follower, keyed by its entity, so a new call replaces the old leader
			// and distance. The distance is at least 1: 0 or -3 becomes 1. Wait starts at 0, so
			// the first tick checks at once.
			followers[who.Entity] = new Follow() {
				Who = who, 
				Leader = leader, 
				Distance = System.Math.Max(1, distance), 
				Travels = travels
			};
		}

		/// <summary>Is a character following someone?</summary>
		internal static bool IsFollowing(Character who) {
			// Answers from the followers map alone; a follower whose leader has died stays listed
			// until FollowTick removes it.
			return who != null && who.Entity != null && followers.ContainsKey(who.Entity);
		}

		/// <summary>Called each tick: every half second, a follower that fell behind is ordered
		/// towards its leader again - when the leader moved on, or when it has been standing still.</summary>
		internal static void FollowTick(double seconds) {
			if (followers.Count == 0) {
				return;
			}
			
			// A copy is walked because entries are removed inside the loop.
			var items = followers.ToList();
			foreach (var kv in items) {
                Follow f = kv.Value;
                Character who = f.Who;
                // A dead follower, one with no area, or a dead leader ends the following, even in
                // combat, since this check comes first.
                if (who.IsDead || who.Area == null || f.Leader.IsDead) {
                    followers.Remove(kv.Key);
                    continue;
                }

                if (Combat.InCombat) {
                    continue; // nobody orders anything mid-fight
                }

                // Wait is lowered by the elapsed seconds and the check runs only once it reaches
                // zero or below, then restarts at half a second; with 0.016-second ticks that is a
                // check about every 32 ticks.
                if ((f.Wait -= seconds) > 0.0d) {
                    continue;
                }

                f.Wait = 0.5d;
                Microsoft.Xna.Framework.Vector3 here = who.Position;
                Microsoft.Xna.Framework.Vector3 lead = f.Leader.Position;
                // The leader must be in the same area as the follower; otherwise nothing is
                // ordered, but Wait has already been reset.
                if (who.Area.Game != (f.Leader.Area == null ? null : f.Leader.Area.Game)) {
                    continue; // the leader is not in this room
                }

                // The gap is the larger of the X and Y differences, so a diagonal step counts as
                // one: follower (10,10), leader (14,12) gives 4.
                double gap = System.Math.Max(System.Math.Abs(here.X - lead.X), System.Math.Abs(here.Y - lead.Y));
                // Movement is judged over the half second since the previous check; a follower
                // that moved no more than 0.05 adds one to Still.
                bool moved = (here - f.LastSeen).Length() > 0.05f;
                f.LastSeen = here;
                f.Still = moved ? 0 : f.Still + 1;
                // Close enough means within Distance plus one tile: with Distance 2, a gap of 3 is
                // fine and a gap of 4 sends it. A close follower's pending order is cleared.
                if (gap <= f.Distance + 1.0d) {
                    f.OrderedFor = default(Microsoft.Xna.Framework.Vector3?);
                    continue;
                }

                // An earlier order stands while the leader is still within 2 of where it was sent
                // and the follower has not stood still for two checks in a row; otherwise it is
                // sent again.
                if (f.OrderedFor.HasValue) {
                    if ((lead - f.OrderedFor.Value).Length() < 2f 
                    && f.Still < 2) {
                        continue; // already heading there
                    }   
                }
             
                f.OrderedFor = new Microsoft.Xna.Framework.Vector3?(lead);
                // Among free tiles within Distance of the leader, the one chosen minimises the
                // squared distance to the leader plus a tenth of the squared distance to the
                // follower, which favours the leader's near side. Leader (10,10), follower (2,10):
                // tile (9,10) scores 1 + 4.9 = 5.9, tile (11,10) scores 1 + 8.1 = 9.1, so (9,10)
                // wins.
                var tile = World.FreeTilesNear((int)System.Math.Round(lead.X), 
                    (int)System.Math.Round(lead.Y), f.Distance)
                    .OrderBy(t => (t.X - lead.X) * (t.X - lead.X) + (t.Y - lead.Y) * (t.Y - lead.Y) 
                        + 0.1 * ((t.X - here.X) * (t.X - here.X) + (t.Y - here.Y) * (t.Y - here.Y)))
                    .Select(t => new Microsoft.Xna.Framework.Point?(t))
                    .FirstOrDefault();
                c5x member = who.Entity as c5x;
                ale body = member == null ? null : ((b0b)member).GetAspect<ale>();
                // OrderedFor was already set above, so even when no tile or no ale aspect was
                // found, the next check counts it as sent until the leader moves 2 away or Still
                // reaches 2.
                if (!tile.HasValue || body == null) {
                    continue;
                }
                
                // The follower is sent to the tile through its ale aspect with the fixed arguments
                // shown; an exception from the game is logged and ends this follow.
                try {
                    body.a(Areas.Tile(who.Area.Game, tile.Value.X, 
                        tile.Value.Y), 0.0d, 1, 0, true);
                }
                catch (System.Exception ex) {
                    Log.Warn("follow: " + ex.Message);
                    followers.Remove(kv.Key);
                }
            }
		}
        
        /// <summary>Take a character out of the room</summary>
        public static bool Despawn(Character c) {
            if (c == null) {
                return false;
            }

			// A character the script placed is taken away with its placement, so it stays gone.
			if (World.DespawnPlaced(c.Entity, out bool removed)) {
				// removed is true only when the entity stood in a room and was taken out; a placed
				// entity found but already gone also returns here, with false.
				return removed;
			}

            c5x fa = c.Entity as c5x;
            // For characters that were not placed, o() being true, a null ag() or a Simulation
            // refusal leaves them where they are and returns false. Otherwise w() and then an()
            // are called on the entity, and nothing here records it as taken away.
            if (fa == null || fa.o() || ((b0b)fa).ag() == null || Simulation.Refuses("Despawn")) {
                return false; // not in a room: there is nothing to take away
            }

            ((b0b)fa).w();
            ((b0b)fa).an();
            return true;
        }

        /// <summary>If an entity is one the script placed: take it out of its room and forget its
        /// placement; it stays gone until placed again. Whether it was standing in a room is
        /// returned in removed.</summary>
        internal static bool DespawnPlaced(b0b entity, out bool removed) {
			removed = false;

			// A reverse lookup over placed: the first id mapped to this exact entity; a default
			// pair with a null key means it is not a placed one.
			var pick = placed.FirstOrDefault(x => x.Value == entity);
			if (pick.Key == null) {
				return false;
			}

			// The id leaves placed first, so Placed and PlacementOf stop finding it at once.
			placed.Remove(pick.Key);
			lock (placements) {
				// Only a temporary placement loses its record; a permanent one keeps it, and the
				// despawned entry alone holds it back until it is placed again or a newly loaded
				// room clears despawned.
				placements.RemoveAll(x => x.Id == pick.Key && x.Temporary);
			}

			despawned.Add(pick.Key); // gone until it is placed again

			if (((b0b)pick.Value).ag() == null) {
				return true; // not standing in a room - forgetting it is all
			}

			((b0b)pick.Value).an();

			removed = true;

			return true;
		}

        /// <summary>The walkable tiles near a tile of the player's area - nothing standing, nothing
        /// off the map - nearest first</summary>
        public static System.Collections.Generic.IList<Microsoft.Xna.Framework.Point>
        FreeTilesNear(int x, int y, int radius) {
            // Centred on the given tile in the Player's area; no player or no area gives an empty
            // list.
            Character player = Player;
            return FreeTilesNear(player == null ? null : player.Area, x, y, radius);
        }

        /// <summary>The open tiles near a tile in an area</summary>
        public static System.Collections.Generic.IList<Microsoft.Xna.Framework.Point>
        FreeTilesNear(Area area, int x, int y, int radius) {
            var free = new List<Microsoft.Xna.Framework.Point>();
			if (area == null) {
                return free;
			}

			// Tiles holding a living character of the same area, by rounded position, count as
			// taken; areas are matched by Name, and the zone's characters are read anew on every
			// call.
			var occupied = new HashSet<Microsoft.Xna.Framework.Point>(UnderRailWorks.World.Characters.Where(
                (Character c) =>c.Area != null && c.Area.Name == area.Name).Select((Character c) => new Microsoft.Xna.Framework.Point(
			(int)System.Math.Round(c.Position.X), 
			(int)System.Math.Round(c.Position.Y))));

			// The square from -radius to radius is cut to a disc: an offset counts only when dx² +
			// dy² ≤ radius². Radius 1 keeps 5 tiles with the corners dropped, radius 3 keeps 29
			// before walls and occupants are removed, radius 0 keeps only the centre, and a
			// negative radius keeps none.
			for (int dy = -radius; dy <= radius; ++dy) {
                for (int dx = -radius; dx <= radius; ++dx) {
                    int wx = x + dx;
                    int wy = y + dy;
                    // Tiles outside 0 to Width-1 or 0 to Height-1 are dropped.
                    if (wx < 0 || wy < 0 || wx >= area.Width || wy >= area.Height
					|| dx * dx + dy * dy > radius * radius) {
                        continue;
                    }

                    var t = new Microsoft.Xna.Framework.Point(wx, wy);
                    // Only tiles whose KindAt is Floor count; the false argument is passed through
                    // as it is.
                    if (!occupied.Contains(t) && area.KindAt(wx, wy, false) == TileKind.Floor) {
                        free.Add(t);
                    }
                }
            }
            // Sorted by squared distance from the centre; OrderBy is stable, so equal distances
            // keep the scan order, by dy and then by dx.
            return free.OrderBy(
            (Microsoft.Xna.Framework.Point t) => (t.X - x) * (t.X - x) + (t.Y - y) * (t.Y - y)).ToList();
        }

        /// <summary>The character a placement put in the room - null once it is gone, or when this
        /// wasn't one.</summary>
        public static Character Placed(string id) {
            // Null for an unknown id, or once the entity's ag() is null even though its entry may
            // still be in placed.
            return placed.TryGetValue(id, out c5x character) && ((b0b)character).ag() != null 
                ? Character.Of(character) : null;
         }

        internal static bool IsPlaced(b0b e) {
            // True for any c5x recorded in placed, whether or not it still stands in a room.
            return e is c5x && placed.ContainsValue((c5x)e);
        }
        
        internal static b0b PlacedEntity(string id) {
            c5x e;
            // The same test as Placed, answering with the entity itself rather than a Character.
            return placed.TryGetValue(id, out e) && ((b0b)e).ag() != null ? e : null;
        }

        /// <summary>The placement that put an entity in its room; null for anything that was not
        /// one.</summary>
        internal static Placement PlacementOf(b0b e) {
            if (!(e is c5x)) {
                return null;
            }

            // A linear reverse lookup over placed; the record is then found by exact id in the
            // locked list, null when it has been removed since.
            var item = placed.FirstOrDefault(x => x.Value == e);
            if (item.Key == null) {
                return null;
            }

            lock (placements) {
                return placements.FirstOrDefault(p => p.Id == item.Key);
            }
        }
        
        /// <summary>Put a room's placements in it: each one that is not already there, was not
        /// taken away, and whose condition holds. Called as a room is created.</summary>
        internal static void SpawnPlacements(c1a zone, string zoneId, bool zoneLoaded = false) {
			if (zone == null || zoneId == null) {
                return;
            }

			// Clearing happens before the mirror check, so even a mirrored simulation starts the
			// new room with nothing held back.
			if (zoneLoaded) {
                // A newly loaded room starts with nothing taken away.
                despawned.Clear();
            }

            // While Simulation.IsMirror is on and Applying is off, nothing is spawned.
            if (Simulation.IsMirror && !Simulation.Applying) {
                return;
            }

            // A snapshot of the matching placements is walked, since spawning runs conditions and
            // Setup, which may place or remove placements. Room ids match ignoring case.
            foreach (var p in placements.Where(x => string.Equals(x.Zone, zoneId, StringComparison.OrdinalIgnoreCase)).ToList()) {
				// Already here means the recorded entity's ag() is set and that value's i() is
				// this zone; an entity left in another zone does not count, and the placement
				// spawns anew, replacing its entry in placed.
				if (placed.TryGetValue(p.Id, out c5x e) && ((b0b)e).ag() != null 
				&& ((b0b)e).ag().i() == zone) {
                    continue; // already here
                }

                if (despawned.Contains(p.Id)) {
                    continue; // taken away: it stays gone until placed again
                }

                bool holds;
                try {
                    // No condition means always. A throwing condition is logged and counts as
                    // false for this pass only; it is tried again next time.
                    holds = p.When == null || p.When.Test();
                }
                catch (System.Exception ex) {
                    Log.Warn("world: " + p.Id + ": condition failed: " + ex.Message);
                    continue;
                }
                
                if (!holds) {
                    continue;
                }

                try {
					var home = new Microsoft.Xna.Framework.Vector3(p.X, p.Y, 0f);
					object[] ctorParameters = new object[] { p.Area, 
						p.At.HasValue ? p.At.Value : home };
					// The location is built from the placement's area name and either At, the
					// exact point, or (X, Y, 0).
					bt4 location = (bt4)UnderRailWorks.World.LocationCtor.Invoke(ctorParameters);
					// A null result is logged and skipped; nothing is recorded, so the next call
					// for this room tries again.
					c5x imp = vq.a(p.Blueprint, zone, location, false);
                    if (imp == null) {
                        Log.Write("world: " + p.Id + ": no blueprint " + p.Blueprint 
                        + " or no area " + p.Area);
                        continue;
                    }

                    // Recorded before facing and Apply, so when either throws, the entity still
                    // counts as placed and is not spawned twice; the failure is only logged.
                    placed[p.Id] = imp;

                    // Facings 0 to 7 are cast to HorizontalDirection; -1, the default, or anything
                    // outside that range keeps the blueprint's facing.
                    if (p.Facing >= 0 && p.Facing <= 7) {
                        ((b0b)imp).a((Ouroboros.Playfield.Space.HorizontalDirection)p.Facing);
                    }

                    Apply(p, imp);

                    Log.Write("world: placed " + p.Id + " in " + zoneId + "/" + p.Area + " at " + p.X + "," + p.Y);
                }
				catch (System.Exception ex) {
                    Log.Warn("world: " + p.Id + ": spawn failed: " + ex);
                }
            }
        }

        /// <summary>Apply what a placement was asked for over what the blueprint brought with it.</summary>
        private static void Apply(Placement p, c5x e) {
            // Apply runs at every spawn, every PutBack and every ReapplyAll, so everything here,
            // Setup included, can run many times on one entity and has to bear repeating.
            var ch = Character.Of(e);
            // Characters with stats get name, dialogue and side through Character; an entity
            // without stats only takes the name, through cae's q.
            if (ch.HasStats) {
                if (p.Name != null) {
                    ch.Name = p.Name;
                }

                // The dialogue goes to the bn5 held as the j7 aspect; an existing j7 that is not a
                // bn5 counts as none and is replaced by a new bn5.
                if (p.Dialog != null) {
                    // The dialogue aspect is added when the character has none.
                    var talk = ((b0b)e).GetAspect<j7>() as bn5;
                    if (talk == null) {
                        talk = new bn5(e);
                        ((b0b)e).SetAspect<j7>((j7)talk);
                    }

                    talk.b(p.Dialog);
                }

                // An explicit Side wins over Friendly; Friendly alone makes the character passive
                // and neutral toward the player, and with neither the blueprint's settings stay.
                if (p.Side.HasValue) {
                    ch.SetSide(p.Side.Value);
                }
                else if (p.Friendly) {
                    ch.Passive = true;
                    ch.SetAttitudeToPlayer(Attitude.Neutral);
                }
            }
            else if (p.Name != null) {
                ((cae)e).q(p.Name);
            }

            // A store is attached only while the character is not yet a merchant, so repeated
            // Apply calls add no second one.
            if (p.Store != null && ch.Merchant == null) {
                ch.MakeMerchant(p.Store);
            }
            // A placement that can be used needs a use aspect.
            if (p.OnUse != null && ((b0b)e).GetAspect<bim>() == null) {
                ((b0b)e).SetAspect<bim>(new bim(e));
            }

            // Setup runs last and gets the Character, so it sees the name, side, dialogue and
            // store already applied.
            if (p.Setup != null) {
                p.Setup(ch);
            }
        }
        
        /// <summary>Take every character the script has put in a room out of it - that room is about to
        /// be thrown away. What was taken is returned with the area it was in.</summary>
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair
        <c5x, aud>> RemovePlaced(c1a zone)
        {
            // Each placed entity whose ag() belongs to this zone is taken out with an(); the
            // entries stay in placed so PutBack can find their ids again.
            var taken = new List<KeyValuePair<c5x, aud>>();
            var items = placed.ToList();
            foreach (var item in items) {
                c5x e = item.Value;
                aud room = ((b0b)e).ag();
                if (room == null || room.i() != zone) {
                    continue;
                }  

                ((b0b)e).an(); // what the game does when it takes a character out of an area
                // The pair keeps the aud it stood in, which PutBack hands the entity back to.
                taken.Add(new KeyValuePair<c5x, aud>(e, room));
            }

            return taken;
        }

        /// <summary>Put taken characters back in the area they were taken from, set up again the
        /// way their placement describes.</summary>
        internal static void PutBack(System.Collections.Generic.List<System.Collections.Generic.KeyValuePair
        <c5x, aud>> removed)
        {
            // Each pair is handled on its own: a failure is logged and the others still go back.
            foreach (var item in removed) {
                try {
                    // AddToArea is aud's a(b0b), invoked on the stored area with the entity.
                    UnderRailWorks.World.AddToArea.Invoke(item.Value, new object[] { item.Key });
                    // First throws when no id in placed maps to the entity; the catch logs it and
                    // moves on.
                    string id = placed.First(x => x.Value == item.Key).Key;
                    Placement p = placements.FirstOrDefault(x => x.Id == id);
					// Without a record, the entity goes back as it is, with no Apply.
					if (p != null) {
                        Apply(p, item.Key);
                    }
                }
                catch (System.Exception ex) {
                    Log.Warn("world: putting back a placed character failed: " + ex.Message);
                }
            }
        }

        /// <summary>Set every placed character that is in a room up again the way its placement
        /// describes - each time a save is loaded.</summary>
        internal static void ReapplyAll() {
            // The list is copied, so applying cannot disturb the loop.
            foreach (var item in placed.ToList()) {
                // Entities not standing in a room, or with no record left, are passed over.
                Placement p = placements.FirstOrDefault(x => x.Id == item.Key);
                if (p != null && ((b0b)item.Value).ag() != null) {
                    try {
                        Apply(p, item.Value);
                    }
                    catch (System.Exception ex) {
                        Log.Warn("world: " + p.Id + ": " + ex.Message);
                    }
                }
            }
        }

		/// <summary>
		/// Clears what was tied to the old game: PerGame's tracked state, placed entities, packed
		/// travellers, followers, temporary placements, the party's members and the drawing record.
		/// Permanent placements, their owners and the despawned set are kept; that set is cleared
		/// when SpawnPlacements gets a newly loaded room.
		/// </summary>
		internal static void ForgetAll() {
			// A new game or a load is a different game: what was kept for the old one goes,
			// and so do the temporary placements.
			PerGame.Reset("a new game or a load");
			placed.Clear();
			travelling.Clear();
			followers.Clear();
			lock (placements) {
				placements.RemoveAll(p => p.Temporary);
			}
			Party.ForgetMembers();
			ForgetDrawn();
		}

		/// <summary>Take back the placements in a room, when the game is done with it</summary>
		/// <param name="zone">the room</param>
		internal static void Forget(c1a zone)
        {
            // Entries whose entity's ag() is null are dropped first.
            foreach (var kv in placed.ToList())
            {
                if (((b0b)kv.Value).ag() == null)
                {
                    placed.Remove(kv.Key);
                }
            }

            // Then every temporary placement with no entry left in placed goes, including
            // temporary ones that never spawned; permanent placements stay for the next visit.
            lock (placements)
            {
                placements.RemoveAll((Placement p) => 
				p.Temporary && !placed.ContainsKey(p.Id));
            }
        }

		/// <summary>Export the player's character, the way the game does.</summary>
		/// <returns>whether there was a game and a player to export</returns>
		public static bool ExportPlayer() {
            // False without the cnk service or a Player; otherwise arv() is called and true is
            // returned, whatever that call does.
            var gd = bpo.GetService<cnk>();
            if (gd == null || Player == null) {
                return false;
            }    

            gd.arv();
            return true;
        }

        /// <summary>Move the player to another room - as the game does when they use an entrance.</summary>
        /// <param name="zone">the other room</param>
        /// <param name="entry">the entrance it comes in through</param>
        /// <returns>the request reached the game</returns>
        public static bool Travel(string zone, string entry) 
        {
			if (Simulation.Refuses("World.Travel")) {
                return false;
            }

            // The mover is Player, which may be the acting party member, and has to be a c5x; an
            // empty zone or entry is refused.
            c5x mover = Player == null ? null : Player.Entity as c5x;
            if (mover == null || string.IsNullOrEmpty(zone) || string.IsNullOrEmpty(entry)) {
                return false;
            }    

            // The request is a c2w of zone and entry, passed with the mover to a0l.a; true says
            // only that the call was made, not that the travel happened.
            a0l.a(mover, new c2w(zone, entry), 0, null);
            return true;
        }

        /// <summary>Have a character use what a placement put in the room, the way the game uses an
        /// object.</summary>
        public static bool Use(Character user, string placementId) 
        {
            if (Simulation.Refuses("World.Use")) {
                return false;
            }

            // Placed gives the entity only while its ag() is set; PlacedEntity is the fallback
            // lookup.
            b0b target = Placed(placementId) == null ? World.PlacedEntity(placementId)
             : Placed(placementId).Entity;
            bim service = target is c5x ? ((b0b)target).GetAspect<bim>() : null;
            // False without a bim aspect or a user; otherwise the aspect's a result, called with
            // the user's entity as a c5x.
            return service != null && user != null 
                && service.a((c5x)user.Entity, null, true, true);
        }
        
        /// <summary>Stand a character out of a character file in the player's area - a body built from
        /// the sheet the way the game builds one, and put in the area.</summary>
        /// <param name="path">the file</param> <param name="x">position - north</param>
        /// <param name="y">position - east</param>
        /// <returns>the character, or null when the file can't be used</returns>
        public static Character SpawnFromCharacterFile(string path, int x, int y) 
        {
            if (Simulation.Refuses("SpawnFromCharacterFile")) {
                return null;
            }

            var gd = bpo.GetService<cnk>();
            Character sl = Player;
            Area area = sl == null ? null : sl.Area;
            // Every reflected member needed here must have been found and the file must exist;
            // otherwise the answer is null.
            if (gd == null || area == null || World.BuildBody == null || World.SheetProvider == null 
            || World.AddEntityToArea == null || !File.Exists(path)) {
                return null;
            }

            // ReadFile is ajk's static a(string); its result's FileSheet field has to hold an au2,
            // or nothing is built.
            object file = World.ReadFile.Invoke(null, new object[] { path });
            var sheet = file == null ? null : World.FileSheet.GetValue(file) as au2;
            if (sheet == null) {
                Log.Write("world: " + path + " has no player sheet");
                return null;
            }

            // A second body out of the same file is a second character with the same unique id.
            if (World.UidField != null 
            && World.Characters.Any(other => other.GameData != null 
                && other.GameData.be() == ((efk)sheet).be())) {
                ((efk)sheet).b(System.Guid.NewGuid());
			}

			// Where the sheet differs from the running game's own, the running game's is taken.
			au2 current = gd.aqu() == null ? null : gd.aqu().v();
			// Both sheets are compared through their e3q e() value; with no running sheet, nothing
			// changes.
			if (current != null && ((e3q)sheet).e() != ((e3q)current).e()) {
				((e3q)sheet).a(((e3q)current).e());
			}

			// BuildBody is d6f's a(au2), invoked on the cnk service object itself.
			c5x fa = (c5x)World.BuildBody.Invoke(gd, new object[] { sheet });
            // When SetEntityId exists, the body gets a new Guid, so it shares no entity id with
            // another body from the same file.
            if (World.SetEntityId != null) {
                World.SetEntityId.Invoke(fa, new object[] { System.Guid.NewGuid() });
            }

            // Its stats come from its own sheet, and it is not the player.
            amc body = ((b0b)fa).GetAspect<amc>();
            // The amc aspect's provider field, found as m_m or by its IProvider<efk> type, now
            // holds a StandAloneProvider wrapping this sheet.
            World.SheetProvider.SetValue(body, new Ouroboros.Common.Data.StandAloneProvider<
            efk>((efk)sheet));
            body.h(false);
            // Clears the value-8 bit of the c5x flags, as SetPlayerFlag describes.
            World.SetPlayerFlag(fa, false);
            sheet.a((b0b)fa);
            // Position and facing are set through the public Location and VisualDirection
            // properties before the body joins the area: at (x, y, 0), facing South.
            World.LocationProp.SetValue(fa, new Microsoft.Xna.Framework.Vector3(x, y, 0f), null);
            World.FacingProp.SetValue(fa, Ouroboros.Playfield.Space.HorizontalDirection.South, null);
            // Added to the game area of the Player's area through aud's a(b0b), the same method
            // AddToArea holds.
            World.AddEntityToArea.Invoke(area.Game, new object[] { fa });

            // Kept track of like a placement, under the sheet's own name.
            var character = Character.Of(fa);
            // Adopt gives it a spawn: id and a temporary placement named "sheet:" plus the sheet's
            // Name, so Despawn, Placed and PlacementOf treat it as placed; it is not entered in
            // placementOwners.
            Adopt(character, "sheet:" + ((efk)sheet).Name);
            return character;
        }

        /// <summary>Write a sheet to a character file, the way the game's own player export writes
        /// one.</summary>
        /// <param name="path"> the file </param>
        /// <param name="made">the time to record: one fixed time gives the same bytes every time</param>
        /// <returns>the file was written</returns>
        /// <exception cref="System.Exception">the sheet could not be serialized</exception>
        internal static bool WriteSheet(au2 sheet, string path, DateTime made) 
        {
            // False without a sheet, the cnk service or its aqu().
            var gd = bpo.GetService<cnk>();
            if (sheet == null || gd == null || gd.aqu() == null) {
                return false;
            }

            // A new ajk filled field by field: FileVersion gets a clone of dm9.d, FileDlcs a new
            // list of dk2.b(), FileSheet the sheet, FileDate the given time and FileDifficulty
            // aqu().m(). Writing the same sheet twice with the same made time gives the same date
            // field both times.
            var file = new ajk();
            World.FileVersion.SetValue(file, dm9.d.Clone());
            World.FileDlcs.SetValue(file, new List<string>(dk2.b()));
            World.FileSheet.SetValue(file, sheet);
            World.FileDate.SetValue(file, made);
            World.FileDifficulty.SetValue(file, gd.aqu().m());
            // The path's folder is created when missing; a bare file name has no folder and is
            // written relative to the working directory.
            string folder = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder)) {
                Directory.CreateDirectory(folder);
            }

			// The delegates in the sheet's graph are detached while it is written, and put back
			// the moment the write is over.
			var cut = DetachHandlers(sheet);
            // WriteFile is ajk's instance b(string). Its exception is unwrapped and rethrown, so
            // callers see the callee's own exception type; false is returned only for missing
            // inputs.
            try {
                World.WriteFile.Invoke(file, new object[] { path });
            }
            catch (TargetInvocationException ex) {
                // MethodInfo.Invoke puts a failed callee's exception in the wrapper.
                throw ex.InnerException ?? ex;
            }
            finally {
                // Runs whether the write succeeded or threw: each taken delegate goes back into
                // the very field of the very object it came from.
                foreach (var parked in cut) {
                    parked.Key.Key.SetValue(parked.Key.Value, parked.Value);
                }
			}

			return true;
        }

        /// <summary>Detach every delegate in an object graph for the duration of a serialization:
        /// what is taken away is returned, with its field and owner, to put back as it was.
        /// Only delegates are taken away: nothing else is ever replaced.</summary>
        private static List<KeyValuePair<KeyValuePair<FieldInfo, object>, object>> DetachHandlers(object root) {
            // Each entry is ((field, owner), delegate).
            var taken = new List<KeyValuePair<KeyValuePair<FieldInfo, object>, object>>();
			// An identity set: two equal but distinct objects are both walked, and a cycle stops
			// at its second visit.
			var seen = new HashSet<object>(ReferenceEquality.Instance);
			var stack = new Stack<object>();
			stack.Push(root);
			// A depth-first walk with an explicit stack, so a deep graph cannot overflow the call
			// stack; once 200,000 objects have been seen the walk stops, and whatever remains
			// keeps its delegates.
			while (stack.Count > 0 && seen.Count < 200_000) {
				var o = stack.Pop();
				// Strings, delegates, primitives and enums have nothing to walk into; a boxed
				// struct passes this test and is walked like a class.
				if (o == null || o is string || o is Delegate || o.GetType().IsPrimitive 
				|| o.GetType().IsEnum || !seen.Add(o)) {
					continue; // nothing to walk into, or already seen
				}

				// Arrays are walked by element: primitive arrays are skipped whole, and of the
				// rest only reference-type elements are pushed. An element that is a delegate is
				// pushed and then passed over by the check above, so array-held delegates stay
				// where they are.
				if (o is Array arr) {
					if (!arr.GetType().GetElementType().IsPrimitive) {
						foreach (var e in arr) {
							if (e != null && !e.GetType().IsValueType) {
								stack.Push(e);
							}
						}
					}
					continue;
				}

				// Each class up to object is read with DeclaredOnly, which is how the private
				// fields of base classes are reached.
				for (var t = o.GetType(); t != null && t != typeof(object); t = t.BaseType) {
					foreach (var f in t.GetFields(System.Reflection.BindingFlags.Public 
                    | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.DeclaredOnly))
					{
						// Fields marked NonSerialized and every value-type field are skipped, so a
						// delegate inside a struct field is not reached.
						if (f.IsNotSerialized || f.FieldType.IsPrimitive 
						|| f.FieldType.IsEnum || f.FieldType == typeof(string)
						|| f.FieldType.IsValueType) {
							continue;
						}

						var v = f.GetValue(o);
						if (v == null) {
							continue;
						}

						// The test is on the value, so an object-typed field holding a delegate is
						// caught as well. The delegate is recorded with its field and owner and
						// the field set to null; any other reference is pushed to be walked.
						if (v is Delegate) {
							taken.Add(new KeyValuePair<KeyValuePair<FieldInfo, object>, object>(
								new KeyValuePair<System.Reflection.FieldInfo, object>(f, o), v));
							f.SetValue(o, null);
						}
						else {
							stack.Push(v);
						}
					}
				}
			}

			return taken;
		}

		/// <summary>
		/// Sets or clears the value-8 bit of a c5x's e2b flags through the Flags field, keeping the
		/// other bits: 13 with on false gives 5, and 5 with on true gives 13.
		/// </summary>
		internal static void SetPlayerFlag(c5x e, bool on) {
			// Without the flags field there is nothing to set.
			if (World.Flags == null) {
				return;
			}
			e2b flags = (e2b)World.Flags.GetValue(e);
			World.Flags.SetValue(e, (e2b)(on ? (int)flags | 8 : (int)flags & ~8));
		}

        /// <summary>The room's exits into another room: the tiles with a portal or an entrance.</summary>
        public static System.Collections.Generic.IList<Microsoft.Xna.Framework.Point> ExitTiles {
            get {
                Character player = Player;
                Area area = player == null ? null : player.Area;
                var exits = new List<Microsoft.Xna.Framework.Point>();
                if (area == null) {
                    return exits;
                }

                // Every tile of the player's area is scanned, column by column; a missing tile is
                // skipped.
                for (int x = 0; x < area.Width; ++x) {
                    for (int y = 0; y < area.Height; ++y) {
                        ak1 tile = Areas.Tile(area.Game, x, y);
                        if (tile == null) {
                            continue;
                        }

                        var portals = tile.a(typeof(b0j));
                        // A tile counts when it holds any b0j, or else any cdo; either one makes
                        // it an exit, and it is listed once.
                        var entrances = portals != null && portals.Count > 0
                            ? portals : tile.a(typeof(cdo));
                        if (entrances != null && entrances.Count > 0) {
                            exits.Add(new Microsoft.Xna.Framework.Point(x, y));
                        }
                    }
                }
                return exits;
            }
        }

        /// <summary>The things in the room that open, shut and lock - the game's own doors.</summary>
        public static System.Collections.Generic.IList<Door> Doors {
            get {
                Character player = Player;
                Area area = player == null ? null : player.Area;
                var found = new List<Door>();
                if (area == null) {
                    return found;
                }

                // Only c5x entities of the player's own area are looked at, and only those whose
                // bim aspect is a cnb become a Door.
                foreach (var item in area.Game.d().OfType<c5x>()) {
                    var service = ((b0b)item).GetAspect<bim>() as cnb;
                    if (service != null) {
                        found.Add(new Door(item, service));
                    }
                }
                return found;
            }
        }

        /// <summary>A character in the player's area, by its entity id</summary>
        public static Character ByEntityId(string id) {
            Character player = Player;
            Area area = player == null ? null : player.Area;
            System.Guid guid;
            // Only the player's area is searched; an id that does not parse as a Guid gives null.
            if (area == null || !System.Guid.TryParse(id, out guid)) {
                return null;
            }

			// A found entity that is not a c5x gives null; there is no test for an amc aspect
			// here.
			var ch = area.Game.a(guid) as c5x;
            return ch == null ? null : Character.Of(ch);
        }

        /// <summary>Where a point in the world is on the screen of the current view</summary>
        /// <returns>null whenever there is no view that knows</returns>
        public static System.Nullable<Microsoft.Xna.Framework.Vector2> ToScreen(
        Microsoft.Xna.Framework.Vector3 position) 
        {
            a7m view = View;
            int width;
            int height;
            // Nothing is returned unless there is a view and TileMarks.Size reports a tile width
            // and height for it.
            if (view == null || !TileMarks.Size(view, out width, out height)) {
				return default(System.Nullable<Microsoft.Xna.Framework.Vector2>);
			}

			float zoom = WorldViews.Zoom(view);
			Microsoft.Xna.Framework.Vector2 vector = ((dnn)view).vq(position.X, position.Y, position.Z);
			// The point projected by vq is moved by one width and one height, each times the zoom:
			// width 32, height 16 and zoom 2 move it by (64, 32). For a tile at Z 0 that lands on
			// the centre of the rectangle TileBounds gives for the same tile.
			return new System.Nullable<Microsoft.Xna.Framework.Vector2>(new 
            Microsoft.Xna.Framework.Vector2(vector.X + width * zoom, 
            vector.Y + height * zoom));
        }

        /// <summary>The rectangle a tile covers on the screen of the current view</summary>
        public static System.Nullable<Microsoft.Xna.Framework.Rectangle>
        TileBounds(Microsoft.Xna.Framework.Point tile) 
        {
            a7m view = View;
            int width;
            int height;
            if (view == null || !TileMarks.Size(view, out width, out height)) {
                return default(System.Nullable<Microsoft.Xna.Framework.Rectangle>);
            }

			float zoom = WorldViews.Zoom(view);
            var vector = ((dnn)view).vq((float)tile.X, (float)tile.Y, 0f);
            // The rectangle starts at the projected corner, truncated to whole pixels, and spans
            // twice the width and height times the zoom, rounded up: width 32, height 16 and zoom
            // 1.5 give 96 by 48.
            return new Microsoft.Xna.Framework.Rectangle((int)vector.X, 
                (int)vector.Y, (int)System.Math.Ceiling(width * 2 * zoom), 
                (int)System.Math.Ceiling(height * 2 * zoom));
        }

        #region Player

        /// <summary>The character saving and travelling acts as: the player's own character,
		/// unless a single member of their party has been made the one acting on its own turn.</summary>
		public static Character Player {
			get {
				// When Party.Acting is set, it wins over the player's own character everywhere
				// Player is used here, among them spawning, travel, export and unpacking
				// followers.
				Character acting = Party.Acting;
				if (acting != null) {
					return acting;
				}
				return World.RealPlayer;
			}
		}

		/// <summary>The player's own character</summary>
		internal static Character RealPlayer {
			get {
				cnk gd = bpo.GetService<cnk>();
				cyt view = gd == null ? null : gd.aqu();
				// The entity is cnk's aqu().v().b(); any missing link hands Character.Of a null
				// entity.
				b0b e = view == null || view.v() == null ? null : view.v().b();
				return Character.Of(e);
			}
		}
        #endregion

        #region Visibility
        /// <summary>Every character drawn on the last frame - the player not included.
        /// A character can be nearby without being drawn: the fog of war hides everyone much
        /// outside the line of sight.</summary>
        public static System.Collections.Generic.IList<Character> Visible {
            get {
				// Asking turns tracking on; until then LayerDrawn and WorldDone record nothing, so
				// the first read gives an empty list. Nothing in this class turns it off again.
				tracking = true;
                // Without a view the answer is empty, whatever was recorded.
                return View == null ? new Character[0] : visible;
            }
        }

        /// <summary>Is the world shrouded: only what the player has seen, and only of its last seeing</summary>
        public static bool FogOfWar {
            get {
                a7m a = View;
                // False without a view; otherwise WorldViews.Shroud decides.
                return a != null && WorldViews.Shroud(a);
            }
        }
        #endregion

        #region Tracking
        /// <summary>The view the world is looked at through</summary>
        private static a7m View {
            get {
                // The view is the ps service's akw(); null without the service.
                ps hd = bpo.GetService<ps>();
				return hd == null ? null : hd.akw();
            }
        }

		/// <summary>The way the view is seen: 1 when there is no view</summary>
		internal static long Observer {
			get {
				a7m view = View;
				// Any value other than 1 comes from WorldViews.Observer for the current view.
				return view == null ? 1L : WorldViews.Observer(view);
			}
		}

        /// <summary>Called by the WorldView hook, on every layer as it is drawn</summary>
        internal static void LayerDrawn(a2f layer) {
            if (!tracking) {
                return;
            }

            // Only layers whose owning entity is a character are counted; everything else is
            // ignored.
            b0b owner = Layers.Entity(layer);
            if (owner == null || Entities.Character(owner) == null) {
                return;
            }

            // The player's character is never put in drawing, but its bounds are still gathered
            // below.
            if (!Entities.IsPlayer(owner)) {
                drawing.Add(owner);
            }

            // A character draws over a span of tiles - clothes and equipment are their own layers
            // beside the bare parts - so what lies under the cursor is the union of those layers'
            // bounds, not the body's origin.
            string id = Layers.Id(layer);
            // These layers have already marked the character as drawn above; they are only kept
            // out of its bounds.
            if (id == "SHD" || id == "marker") {
                return; // shadows and markers are not part of the body
            }

            Microsoft.Xna.Framework.Rectangle bounds = Layers.Bounds(layer);
            // Bounds of one frame are united per owner: a body layer at (100,50,40,80) and a
            // weapon layer at (130,60,30,20) give (100,50,60,80).
            boundsNow[owner] = boundsNow.TryGetValue(owner, out var so) 
                ? Microsoft.Xna.Framework.Rectangle.Union(so, bounds) : bounds;
        }

        /// <summary>Called by the WorldView hook when the frame is done</summary>
        internal static void WorldDone() {
            if (!tracking) {
                return;
            }

			// The drawn set becomes a read-only list of Characters, replacing the previous
			// frame's.
			var buffer = new List<Character>(drawing.Count);
			foreach (var item in drawing) {
				buffer.Add(Character.Of(item));
			}
			visible = buffer.AsReadOnly();
            drawing.Clear();
            // The two bound maps are swapped: this frame's becomes boundsLast, and the old
            // boundsLast is cleared and reused for the next frame, so no dictionary is allocated
            // per frame.
            var spot = boundsLast;
            boundsLast = boundsNow;
            boundsNow = spot;
            boundsNow.Clear();
        }

        /// <summary>Forget what was drawn, at a new game or a load.</summary>
        internal static void ForgetDrawn() {
            // The visible list and both bound maps are emptied; tracking stays as it was.
            visible = new Character[0];
            boundsNow.Clear();
            boundsLast.Clear();
            lock (drawing) {
                drawing.Clear();
			}
        }

        /// <summary>The part of the screen the character's latest drawing covers</summary>
        internal static System.Nullable<Microsoft.Xna.Framework.Rectangle>
        ScreenBoundsOf(b0b e) 
        {
            // Asking turns tracking on, so the first call returns null until a frame has been
            // completed.
            tracking = true;
            Microsoft.Xna.Framework.Rectangle r;
            // Answers from the last completed frame only; a character not drawn in it gives null.
            return e != null && boundsLast.TryGetValue(e, out r) 
                ? new System.Nullable<Microsoft.Xna.Framework.Rectangle>(r) 
                    : default(System.Nullable<Microsoft.Xna.Framework.Rectangle>);
        }
        #endregion

        /// <summary>Every object in the current room that is not a character and carries one of the
        /// object aspects: loot bags, corpses, placed scenery.</summary>
        public static System.Collections.Generic.IList<WorldObject> Objects {
            get {
                System.Collections.Generic.List<WorldObject> found = new System.Collections.Generic.List<WorldObject>();
                c1a zone = UnderRailWorks.Areas.CurrentZone();
                if (zone == null || zone.j() == null) {
                    return found;
                }

                foreach (aud room in zone.j()) {
                    if (room == null || room.d() == null) {
                        continue;
                    } 
                    foreach (b0b e in room.d()) {
                        c5x item = e as c5x;
                        if (item == null || ((b0b)item).GetAspect<amc>() != null) {
                            continue; // characters are in Characters
                        }    

                        // Either an axh or a d2b aspect is enough; a c5x with neither is left out
                        // here but still appears in ObjectIds.
                        if (((b0b)item).GetAspect<axh>() != null || ((b0b)item).GetAspect<d2b>() != null) {
                            found.Add(new WorldObject(item));
                        }
                    }
                }
                return found;
            }
        }

        /// <summary>The ids of everything in the current room that is not a character.</summary>
        public static System.Collections.Generic.ICollection<string> ObjectIds {
            get {
                // A set, so an id seen in two rooms is listed once.
                System.Collections.Generic.HashSet<string> ids = new System.Collections.Generic.HashSet<string>();
                c1a zone = UnderRailWorks.Areas.CurrentZone();
                if (zone == null || zone.j() == null) {
                    return ids;
                }

                foreach (aud room in zone.j()) {
                    if (room == null || room.d() == null) {
                        continue;
                    } 
                    foreach (b0b e in room.d()) {
                        c5x item = e as c5x;
                        // Unlike Objects, there is no aspect test: every non-character c5x counts,
                        // its id taken from cae's qe() as a string.
                        if (item != null && ((b0b)item).GetAspect<amc>() == null) {
                            ids.Add(((cae)item).qe().ToString());
                        }
                    }
                }
                return ids;
            }
        }

        /// <summary>A thing in the current room by its entity id - NULL once it is gone</summary>
        public static WorldObject ObjectById(string id) {
            Character player = Player;
            Area area = player == null ? null : player.Area;
            System.Guid guid;
            // A null id is read as empty and fails to parse. The player must have an area, though
            // every room of the current zone is searched.
            if (area == null || !System.Guid.TryParse(id ?? string.Empty, out guid)) {
                return null;
            }

            c1a zone = UnderRailWorks.Areas.CurrentZone();
            if (zone == null || zone.j() == null) {
                return null;
            }

            foreach (aud room in zone.j()) {
                // Each room's a(guid) is asked in turn; the first c5x without an amc aspect is
                // returned, so a character's id gives null.
                c5x item = room == null ? null : room.a(guid) as c5x;
                if (item != null && ((b0b)item).GetAspect<amc>() == null) {
                    return new WorldObject(item);
                }
            }
            return null;
        }
    }
}
