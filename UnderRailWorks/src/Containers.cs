/*
 * Wraps the game's c7j containers and d2b locks in public classes and exposes their contents,
 * windows, ownership and hook points. Every member that changes game state first asks
 * Simulation.Refuses and returns false or null when refused. TakeAs and Put call the c7j methods
 * kl and kk, which ContainerHooks patches, so these calls raise the same ItemTaken and ItemPut
 * events as the game's own window. Window access goes through ContainerWindow, which finds the
 * game's private open method and controller field by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Ouroboros.Common.Aspects;
using TimelapseVertigo.Playfield.Locale;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    // A container - a box, a locker, a corpse or a lootbag.
    public sealed class Container
    {
        /// <summary>
        /// Identity of the wrapper. Equality compares this object by reference, so two Container
        /// instances made for the same c7j are equal.
        /// </summary>
        internal readonly c7j Game;
        internal Container(c7j c) { Game = c; }
        public override bool Equals(object obj) { var c = obj as Container; return c != null && ReferenceEquals(c.Game, Game); }
        /// <summary>
        /// RuntimeHelpers.GetHashCode gives the identity hash, which keeps hashing consistent with
        /// the reference comparison in Equals.
        /// </summary>
        public override int GetHashCode() { return Game == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Game); }
        /// <summary>
        /// ReferenceEquals first covers two nulls or the same wrapper. A null on only one side
        /// falls through to false.
        /// </summary>
        public static bool operator ==(Container a, Container b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(Container a, Container b) { return !(a == b); }

        /// <summary>
        /// Can be null, so every member that touches the contents checks it first.
        /// </summary>
        internal dbi Items_ { get { return Game.air(); } }
        public string EntityId { get { return Game.a8().qe().ToString(); } }
        public MapObject Entity { get { return new MapObject(Game.a8()); } }
        public Vector3 Position { get { return Entities.MapPosition(Game.a8()); } }
        public string Name { get { return Entities.Name(Game.a8()); } }
        public Area Area { get { return Area.Of(Entities.AreaOf(Game.a8())); } }

        /// <summary>
        /// A missing a3f aspect reads as false.
        /// </summary>
        public bool IsLootBag { get { var l = Game.a8().GetAspect<a3f>(); return l != null && l.a().GetPrimitivePropertyValue<bool>("IsLootbag", false).Value; } }

        // Has anyone looked in it.
        public bool Searched { get { return Game.d(); } }

        /// <summary>
        /// Each call builds a new list of new Item wrappers, so adding to or clearing the returned
        /// list does not change the container.
        /// </summary>
        public IList<Item> Items { get { return Items_ == null ? new List<Item>() : Items_.z2().Select(i => new Item(i)).ToList(); } }
        /// <summary>
        /// Returns false for a refused call, zero or negative stacks, or a path ez2.a cannot
        /// resolve; see Containers.AddTo.
        /// </summary>
        public bool Add(string path, int stacks = 1) { if (Simulation.Refuses("Container.Add")) return false; return Containers.AddTo(Items_, path, stacks); }
        public bool Remove(Item item) { if (Simulation.Refuses("Container.Remove")) return false; return item != null && Items_ != null && Items_.z5(item.Game); }

        // Taking one out of it, the way the game's own window does, so the taking is still tracked.
        public bool TakeAs(Character who, Item item)
        {
            // The item must currently be in this container; an item from anywhere else returns
            // false before any hook runs.
            if (Simulation.Refuses("Container.TakeAs") || item == null || Items_ == null || !Items_.z2().Contains(item.Game)) return false;
            // ItemTaking handlers run only when a taker is given and at least one handler exists.
            // A cancel stops the call before anything is removed.
            if (who != null && Containers.ItemTaking.Any)
            {
                var e = new ItemTake { Container = this, Item = item, Character = who };
                Party.As(who, () => Containers.ItemTaking.Run(h => h(e)));
                if (e.Cancelled) return false;
            }
            // Removal comes before kl, so the patched kl postfix raises ItemTaken for an item that
            // has already left the container.
            if (!Items_.z5(item.Game)) return false;
            // kl runs only when the taker's entity is a c5x with an amc aspect. Otherwise the item
            // is removed without kl, so ItemTaken does not fire.
            var c = who == null ? null : who.Entity as c5x; var a = c == null ? null : c.GetAspect<amc>();
            // A failing kl is logged, but the method still returns true because the item is
            // already out.
            if (a != null) try { Game.kl(Items_, item.Game, a); } catch (Exception e) { Log.Warn("containers: taking for " + who.Name + ": " + e.Message); }
            return true;
        }

        // Putting one in it, the other way, so the putting away is still tracked. "merge" lets it join a stack
        // already in there. Returns the item that's now in the bag, and null if it couldn't.
        public Item Put(Item item, Character who = null, bool merge = true)
        {
            if (Simulation.Refuses("Container.Put") || item == null || Items_ == null) return null;
            // With merge on, PutInto can return an item that was already in the bag, so the
            // returned wrapper can differ from the one passed in.
            var c = Inventory.PutInto(Items_, item.Game, merge);
            var co = who == null ? null : who.Entity as c5x; var a = co == null ? null : co.GetAspect<amc>();
            // As in TakeAs, kk runs only when there is a taker with an amc aspect; that call is
            // what raises ItemPut, with the stack that now holds the item.
            if (a != null) try { Game.kk(Items_, c ?? item.Game, a); } catch (Exception e) { Log.Warn("containers: putting for " + who.Name + ": " + e.Message); }
            return c == null ? null : new Item(c);
        }

        // The whole set at once.
        public bool SetItems(IEnumerable<Item> items)
        {
            if (Simulation.Refuses("Container.SetItems") || items == null || Items_ == null) return false;
            // Copies the current contents first, so z5 does not remove from the same sequence
            // being walked.
            foreach (var i in Items_.z2().ToList()) Items_.z5(i);
            // Adds with a false flag, whereas Containers.AddTo passes true for new items.
            foreach (var i in items) Items_.z3(i.Game, false);
            return true;
        }

        // Open it, in the game's own window.
        public bool ShowWindow()
        {
            // Needs both a player and an existing HUD.
            var who = World.Player; if (who == null || !Hud.Exists) return false;
            // If this container is already shown, returns true without calling Toggle, so the open
            // window is left alone.
            if (Shown == this) return true;
            return ContainerWindow.Toggle(Game, (c5x)who.Entity);
        }
        /// <summary>
        /// Each read builds a new wrapper, so compare it with == (reference identity of the c7j),
        /// not with ReferenceEquals.
        /// </summary>
        public static Container Shown { get { var w = ContainerWindow.Current(); return w == null ? null : new Container(w); } }
        /// <summary>
        /// Calls am9 on the ps service only when a container window is currently shown.
        /// </summary>
        public static void CloseWindow() { if (Shown != null) { var w = bpo.GetService<ps>(); if (w != null) w.am9(); } }
        /// <summary>
        /// Unlike ShowWindow, this has no HUD check. It returns false when there is no player and
        /// otherwise returns what Game.a returns.
        /// </summary>
        public bool Open() { var who = World.Player; return who != null && Game.a((c5x)who.Entity, null, true, true); }

        // Somebody's.
        public bool IsOwned { get { return Game.ait() != ctz.NoOwner && Game.a8().GetAspect<c3g>() != null; } }
        /// <summary>
        /// With no c3g aspect anyone counts as owner, so this returns true even for a null
        /// character. With a c3g aspect, a null character or one without amc or aa() returns false.
        /// </summary>
        public bool IsOwner(Character who) { var o = Game.a8().GetAspect<c3g>(); var c = who == null ? null : who.Entity.GetAspect<amc>(); return o == null || (c != null && c.aa() != null && o.a(c.aa())); }
        // Who could see the thief take from it - nobody if the thief owns it.
        public IList<Character> Witnesses(Character thief)
        {
            // Ownership.Witnesses makes the same owner check again, so a non-empty list always
            // means the thief is not an owner.
            return IsOwned && !IsOwner(thief) ? Ownership.Witnesses(Game.a8(), thief) : new List<Character>();
        }
        /// <summary>
        /// Null when the container's entity has no d2b aspect.
        /// </summary>
        public ObjectLock Lock { get { var l = Game.a8().GetAspect<d2b>(); return l == null ? null : new ObjectLock(l); } }
    }

    // A loot roll's target bag. Whatever is in it once the hooks have run is what is in it. Added lists what
    // the roll put in.
    public sealed class LootTarget
    {
        /// <summary>
        /// Set only by ContainerHooks.Rolled, which constructs these, so the members below do not
        /// check it for null.
        /// </summary>
        internal dbi Bag;
        internal LootTarget() { }
        /// <summary>
        /// Reads the bag live, so items added or removed by earlier hooks show up here.
        /// </summary>
        public IList<Item> Items { get { return Bag.z2().Select(i => new Item(i)).ToList(); } }
        /// <summary>
        /// Unlike Container.Add, this has no Simulation check; it writes straight into the bag
        /// during the roll.
        /// </summary>
        public bool Add(string path, int stacks = 1) { return Containers.AddTo(Bag, path, stacks); }
        public bool Remove(Item item) { return item != null && Bag.z5(item.Game); }
        public Container Container { get; internal set; }
        public Character Character { get; internal set; }
        /// <summary>
        /// Computed before any hook runs, so it keeps listing what the roll added even after hooks
        /// change the bag.
        /// </summary>
        public IList<Item> Added { get; internal set; }
    }

    // A lock - a door's or a container's.
    public sealed class ObjectLock
    {
        /// <summary>
        /// Same reference-identity equality and hashing as Container, here keyed on the wrapped
        /// d2b.
        /// </summary>
        internal readonly d2b Game;
        internal ObjectLock(d2b l) { Game = l; }
        public override bool Equals(object obj) { var o = obj as ObjectLock; return o != null && ReferenceEquals(o.Game, Game); }
        public override int GetHashCode() { return Game == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Game); }
        public static bool operator ==(ObjectLock a, ObjectLock b) { return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b)); }
        public static bool operator !=(ObjectLock a, ObjectLock b) { return !(a == b); }
        public bool IsLocked { get { return Game.n(); } }
        /// <summary>
        /// Always returns true unless refused; it does not report whether the lock state actually
        /// changed.
        /// </summary>
        public bool SetLocked(bool locked) { if (Simulation.Refuses("ObjectLock.SetLocked")) return false; Game.e(locked); return true; }
        /// <summary>
        /// Any LockType other than Lockpick is reported as Hacking.
        /// </summary>
        public LockKind Kind { get { return Game.j() == LockType.Lockpick ? LockKind.Lockpicking : LockKind.Hacking; } }
        public int Difficulty { get { return Game.p(); } }
        public bool Pickable { get { return Game.e(); } }
        public string KeyCode { get { return Game.g(); } }
        public MapObject Entity { get { return new MapObject(Game.a8()); } }

        // Owned, and not an ordinary lock.
        public bool Guarded { get { return Game.o() != d1c.Normal && Game.a8().GetAspect<c3g>() != null; } }
        // Who could see the thief at it.
        public IList<Character> Witnesses(Character thief) { return Guarded ? Ownership.Witnesses(Game.a8(), thief) : new List<Character>(); }

        // Trying to open it the way the game would for the character; true if it's open afterwards.
        public bool TryPick(Character who)
        {
            // An already unlocked lock returns true without an attempt. With no character, a
            // locked lock returns false.
            if (who == null || !IsLocked) return !IsLocked;
            var a = who.Entity.GetAspect<amc>();
            // Calls the same d2b.a that ContainerHooks patches, with a tool bonus of 0, so
            // ModifyAttempt and Attempted handlers run and can force the outcome. Only c9b.Success
            // counts.
            return a != null && Game.a(a, Game.j(), 0) == c9b.Success;
        }
    }

    /// <summary>
    /// Passed to ModifyAttempt handlers. Only Bonus and Force can be set, and LockBefore reads both
    /// after all handlers have run.
    /// </summary>
    public sealed class LockAttempt
    {
        internal LockAttempt() { }
        public ObjectLock Lock { get; internal set; }
        public Character Character { get; internal set; }
        public LockKind Kind { get; internal set; }
        public int Skill { get; internal set; }
        public int ToolBonus { get; internal set; }
        public int Bonus { get; set; }       // added to the tool's bonus
        public bool? Force { get; set; }     // true: opens, whatever the roll; false: fails, without a roll
    }

    /// <summary>
    /// Copies the finished LockAttempt, with Forced set to the handlers' Force value and Success
    /// taken from the final result.
    /// </summary>
    public sealed class LockResult
    {
        internal LockResult() { }
        public ObjectLock Lock { get; internal set; }
        public Character Character { get; internal set; }
        public LockKind Kind { get; internal set; }
        public int Skill { get; internal set; }
        public int ToolBonus { get; internal set; }
        public int Bonus { get; internal set; }
        public bool? Forced { get; internal set; }
        public bool Success { get; internal set; }
    }

    /// <summary>
    /// ContainerHooks raises ModifyAttempt in the prefix of every d2b lock attempt and Attempted in
    /// its postfix, so ModifyAttempt always comes first.
    /// </summary>
    public static class Locks
    {
        // After each lock attempt, with how it went.
        public static readonly Hook<Action<LockResult>> Attempted = new Hook<Action<LockResult>>("Locks.Attempted");
        // Before the roll - a bonus, or the result made outright.
        public static readonly Hook<Action<LockAttempt>> ModifyAttempt = new Hook<Action<LockAttempt>>("Locks.ModifyAttempt");
    }

    /// <summary>
    /// FirstTime is true when the container had not been searched just before this opening.
    /// </summary>
    public sealed class ContainerOpened
    {
        internal ContainerOpened() { }
        public Container Container { get; internal set; }
        public Character Character { get; internal set; }
        public bool FirstTime { get; internal set; }
    }

    /// <summary>
    /// Shared by ItemTaken and ItemPut.
    /// </summary>
    public sealed class ContainerItem
    {
        internal ContainerItem() { }
        public Container Container { get; internal set; }
        public Item Item { get; internal set; }
        public Character Character { get; internal set; }   // who took it or put it away; the player when the game didn't say
    }

    // The game's containers - their contents, getting at them, and loot bags.
    public static class Containers
    {
        /// <summary>
        /// Spawns the item on the tile under the character. The spawned kind is chosen by aw1.d,
        /// just as in LootBagAt.
        /// </summary>
        public static Container DropOnGround(Character who, Item item)
        {
            if (Simulation.Refuses("Containers.DropOnGround") || who == null || item == null) return null;
            // Null when the character's entity or its map is missing.
            var t = TileOf(who); if (t == null) return null;
            var e = et5.a(t, aw1.d(t) ? "FlotsomLootCrateBase" : "DroppedItem", new List<coh> { item.Game }, false, false, false, null);
            // Null when the spawned entity has no c7j container aspect.
            var c = e == null ? null : e.GetAspect<bim>() as c7j;
            return c == null ? null : new Container(c);
        }

        // An empty lootbag at a tile of the player's map - a crate on water, a dropped-item bag elsewhere -
        // with the given entity id.
        public static Container LootBagAt(int x, int y, string entityId)
        {
            Guid id;
            // entityId must parse as a Guid; a null is turned into an empty string, which fails
            // the parse and returns null.
            if (Simulation.Refuses("Containers.LootBagAt") || !Guid.TryParse(entityId ?? string.Empty, out id)) return null;
            var who = World.Player;
            var map = who == null || who.Entity == null ? null : who.Entity.ag();
            // Coordinates are looked up on the player's current map; no player, no map or no tile
            // there returns null.
            var t = map == null ? null : map.b(x, y); if (t == null) return null;
            var e = et5.a(t, aw1.d(t) ? "FlotsomLootCrateBase" : "DroppedItem", new List<coh>(), false, true, true, null);
            if (e == null) return null;
            ((cae)e).i(id);   // the bag's entity id
            // Spawned with an empty item list, so the returned container starts empty.
            var c = e.GetAspect<bim>() as c7j;
            return c == null ? null : new Container(c);
        }
        private static ak1 TileOf(Character who)
        {
            var e = who.Entity; if (e == null || e.ag() == null) return null;
            // The float position is cast to int, which truncates toward zero: a position of (12.7,
            // 3.2) reads tile (12, 3).
            var p = e.aj(); return e.ag().b((int)p.X, (int)p.Y);
        }
        internal static bool AddTo(dbi bag, string path, int stacks)
        {
            // Zero or negative stacks return false before any item is created.
            if (bag == null || stacks <= 0) return false;
            // A path that ez2.a cannot resolve returns false without touching the bag.
            var i = ez2.a(path); if (i == null) return false;
            i.agh(stacks); i.b(true); i.a(true);
            bag.z3(i, true);
            return true;
        }

        /// <summary>
        /// Opened, ItemTaken and ItemPut are raised by ContainerHooks postfixes on the game's own
        /// methods. ItemTaking is raised by Container.TakeAs before removal and can cancel it.
        /// </summary>
        public static readonly Hook<Action<ContainerOpen>> Opening = new Hook<Action<ContainerOpen>>("Containers.Opening");
        public static readonly Hook<Action<ContainerOpened>> Opened = new Hook<Action<ContainerOpened>>("Containers.Opened");
        public static readonly Hook<Action<ItemTake>> ItemTaking = new Hook<Action<ItemTake>>("Containers.ItemTaking");
        public static readonly Hook<Action<ContainerItem>> ItemTaken = new Hook<Action<ContainerItem>>("Containers.ItemTaken");
        public static readonly Hook<Action<ContainerItem>> ItemPut = new Hook<Action<ContainerItem>>("Containers.ItemPut");
    }

    // Who could see somebody take what isn't theirs: the characters the owner's list names, by id or by faction.
    internal static class Ownership
    {
        /// <summary>
        /// Returns an empty list when the entity has no c3g aspect, when the thief has no amc or
        /// aa(), or when the owner check accepts the thief.
        /// </summary>
        internal static IList<Character> Witnesses(c5x entity, Character thief)
        {
            var w = new List<Character>();
            var o = entity == null ? null : entity.GetAspect<c3g>();
            var k = thief == null ? null : thief.Entity.GetAspect<amc>();
            if (o == null || k == null || k.aa() == null || o.a(k.aa())) return w;
            // with this kind of ownership a witness also has to see the thief
            var anyone = o.a() == c2n.AccessWithFactionStanding;
            foreach (var c in World.Characters)
            {
                // Skips the thief and any player character, so the party never witnesses itself.
                if (c == thief || c.IsPlayer) continue;
                var x = c.Entity;
                var s = x.GetAspect<amc>() == null ? null : x.GetAspect<amc>().aa();
                // A character counts only if its ab() is in o.g() or its bm() is in o.d(). Null
                // values become empty strings before the Contains check.
                if (s == null || (!o.g().Contains(s.ab() ?? string.Empty) && !o.d().Contains(s.bm() ?? string.Empty))) continue;
                var los = anyone ? x.GetAspect<bm6>() : null;
                // In that mode the witness must be on the thief's map and have a bm6 aspect whose
                // b check passes for the thief. Without bm6 the character is left out.
                if (anyone && (x.ag() != thief.Entity.ag() || los == null || !los.b(k, false))) continue;
                w.Add(c);
            }
            return w;
        }
    }

    internal static class ContainerWindow
    {
        /// <summary>
        /// These lookups run once, in static initializers. Open or Controller is null when not
        /// found, and callers then return false or null instead of throwing.
        /// </summary>
        const System.Reflection.BindingFlags Inst = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public;
        static readonly System.Reflection.MethodInfo Open = typeof(dka).GetMethod("a", Inst, null, new System.Type[] { typeof(c5x), typeof(c7j) }, null);
        /// <summary>
        /// Takes the first field of type aiq on dka, whatever its name.
        /// </summary>
        static readonly System.Reflection.FieldInfo Controller = typeof(dka).GetFields(Inst).FirstOrDefault(f => f.FieldType == typeof(aiq));
        static aiq Of()
        {
            var g = bpo.GetService<ps>() as dka;
            return g == null || Controller == null ? null : (aiq)Controller.GetValue(g);
        }
        internal static c7j Current()
        {
            var c = Of();
            // Null when the controller's j() is false or when the shown object is not a c7j.
            return c == null || !c.j() ? null : c.a() as c7j;
        }
        // Opens the game's own window on a box. opener is who's standing there; null means the player.
        internal static bool Toggle(c7j box, c5x opener = null)
        {
            var g = bpo.GetService<ps>() as dka;
            if (g == null || Open == null) return false;
            if (opener == null) { var who = World.Player; if (who == null) return false; opener = (c5x)who.Entity; }
            // Reflection wraps exceptions in TargetInvocationException, so the inner exception's
            // message is logged.
            try { Open.Invoke(g, new object[] { opener, box }); return true; }
            catch (Exception e) { Log.Warn("containers: the loot window: " + (e.InnerException ?? e).Message); return false; }
        }
    }
}
