/*
 * Wraps each game character entity in one Character and exposes its state and actions by reaching
 * into the entity's aspects and its sheet, an efk got through the amc aspect. Reads fall back to
 * zero, null, false or an empty list when there is no sheet, while setters and changing methods go
 * through Need, which throws instead. Actions check the needed aspects, the area bounds and, in a
 * fight, whose turn it is, then give the order to the game and return whether it was accepted;
 * many first ask Simulation.Refuses. Walking is split three ways: MoveTo starts one leg, WalkTo
 * records the goal in the shared Walks table, and WalkTick restarts stalled walks each frame until
 * arrival or six retries. Reflection handles found once at type load reach game members that
 * cannot be named directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ouroboros.Common.Data;
using Ouroboros.Playfield.References;
using Ouroboros.Playfield.Space;
using TimelapseVertigo.Rules.Characters;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>A combatant or inhabitant of the game.</summary>
    public sealed class Character
    {
        /// <summary>
        /// The wrapped game object, fixed for the wrapper's life; Of uses it as the key in
        /// Wrappers, so two wrappers never share one entity.
        /// </summary>
        internal readonly b0b Entity;
        /// <summary>
        /// The three helpers below are created on first read and kept, and each is handed a lambda
        /// that reads the sheet when it runs rather than a sheet captured now, so they go on
        /// working after ReplaceSheet swaps the sheet.
        /// </summary>
        private Equipment equipment;
        private Inventory inventory;
        private Variables variables;

        /// <summary>
        /// Private so that Of, with its per-entity cache, is the only way to get an instance.
        /// </summary>
        private Character(b0b entity)
        {
            Entity = entity;
        }

        /// <summary>The blueprint this was built from: a saved placement's record, else the one the
        /// entity carries, else guessed from the name. Null when nothing is known.</summary>
        public string Blueprint => KnownBlueprint ?? World.BlueprintFor(Name);

        /// <summary>Whether the fight has reached this one's turn.</summary>
        public bool IsTakingTurn
        {
            get
            {
                // Read once so the null check and the comparison see the same value; the match is
                // by reference against this wrapper's entity.
                var current = Combat.Current;
                return current != null && ReferenceEquals(current.Entity, Entity);
            }
        }

        /// <summary>Attacks another character; the game resolves the attack itself. Needs the fight,
        /// if there is one, to have reached this one's turn.</summary>
        public bool Attack(Character target)
        {
            // Both sides must be c5x entities with an amc aspect; either one missing, or either
            // one dead, gives false before the game is asked.
            var attacker = Entity as c5x;
            var foe = target == null ? null : (target.Entity as c5x);
            amc from = attacker == null ? null : attacker.GetAspect<amc>();
            amc at = foe == null ? null : foe.GetAspect<amc>();
            if (from == null || at == null || IsDead || target.IsDead) return false;
            // Outside a fight the turn check is skipped; inside one only the acting character may
            // attack. The result is true when from.b returns a non-null value.
            if (Combat.InCombat && !IsTakingTurn) return false;
            return from.b(at) != null;
        }

        /// <summary>Ends this one's turn in the current fight, as the game's own "end turn" does.
        /// Needs the fight to have reached this one.</summary>
        /// <remarks>If the turn is still starting when this is called, the end is held until it has.</remarks>
        public bool EndTurn()
        {
            var manager = Combat.Manager;
            // The manager must exist and report ahg() true, and the fight must be at this one's
            // turn.
            if (manager == null || !manager.ahg() || !IsTakingTurn) return false;
            d4n turn = manager.ahe();
            if (turn == null) return false;
            // While CombatHooks says a turn is still starting, the turn object is parked in
            // CombatHooks.EndAfterStart and true is returned at once, instead of ending it now.
            if (CombatHooks.StartingTurn)
            {
                CombatHooks.EndAfterStart = turn;
                return true;
            }
            // Otherwise turn.f() ends it immediately.
            turn.f();
            return true;
        }

        /// <summary>Starts a walk toward a floor tile of the current area.</summary>
        /// <remarks>Only starts the walk; <see cref="WalkTo"/> sees it through. Refused off the area,
        /// on a tile that is not a floor, or in a fight when it is not this one's turn.</remarks>
        public bool MoveTo(int x, int y)
        {
            // Checks run in this order: aspect and area, bounds, turn, then tile kind. For a 40 by
            // 30 area, x = 40 or y = 30 is refused before the tile is looked at.
            var character = Entity as c5x;
            ale stepping = character == null ? null : character.GetAspect<ale>();
            Area area = Area;
            if (stepping == null || area == null) return false;
            if (x < 0 || y < 0 || x >= area.Width || y >= area.Height) return false;
            if (Combat.InCombat && !IsTakingTurn) return false;
            if (area.KindAt(x, y, false) != TileKind.Floor) return false;
            // True means the game returned an order for the step; an accepted start does not mean
            // arrival.
            return stepping.a(Areas.Tile(area.Game, x, y), 0, 1, 0, true) != null;
        }

        /// <summary>Walks until this one is standing on the tile. <see cref="MoveTo"/> starts the walk
        /// and returns; this one goes the rest of the way, starting the walk over when it stops short,
        /// and nothing has to be called each frame.</summary>
        public bool WalkTo(int x, int y)
        {
            // The walk is recorded only after the first leg starts, so a refused start leaves no
            // entry; a second WalkTo for the same character replaces its entry, resetting Tries
            // and Idle.
            if (!MoveTo(x, y)) return false;
            lock (Walks)
            {
                Walks[this] = new Walk { X = x, Y = y };
            }
            return true;
        }

        /// <summary>Steers the walks <see cref="WalkTo"/> started; called each frame.</summary>
        internal static void WalkTick(double seconds)
        {
            // The count is read before taking the lock as a cheap early exit on frames with no
            // walks.
            if (Walks.Count == 0) return;
            lock (Walks)
            {
                // The loop runs over a copy because entries are removed inside it, and removing
                // from the dictionary while enumerating it directly would throw.
                foreach (var pair in Walks.ToList())
                {
                    Character hero = pair.Key;
                    Walk walk = pair.Value;
                    Microsoft.Xna.Framework.Vector3 at = hero.Position;
                    // Arrival is within 0.6 on both axes: at (10.5, 7.2) with target (10, 7) the
                    // gaps are 0.5 and 0.2, so the walk ends. Death or leaving the area also ends
                    // it.
                    if (hero.IsDead || hero.Area == null || Math.Abs(at.X - walk.X) < 0.6f && Math.Abs(at.Y - walk.Y) < 0.6f)
                    {
                        Walks.Remove(hero);
                        continue;
                    }
                    // While the game still has a walk order, the stopped time starts again from
                    // zero.
                    if (hero.IsWalking) { walk.Idle = 0; continue; }
                    // Walk is a class, so this += updates the stored entry; a restart is tried
                    // only after 0.3 seconds stopped in a row.
                    if ((walk.Idle += seconds) < 0.3) continue;
                    walk.Idle = 0;
                    // Tries goes 1 to 6 on the first six restarts and the seventh stop drops the
                    // walk without calling MoveTo; a refused restart also drops it.
                    if (++walk.Tries > 6 || !hero.MoveTo(walk.X, walk.Y)) Walks.Remove(hero);
                }
            }
        }

        /// <summary>Places this one on a tile of the current area outright, without walking there.</summary>
        public bool TeleportTo(int x, int y)
        {
            // Refusal is checked first. Unlike MoveTo there is no floor or turn check, only
            // bounds; the point is put at height 0, facing left unchanged, with true as the last
            // flag where PlaceAt passes false.
            if (Simulation.Refuses("TeleportTo")) return false;
            var character = Entity as c5x;
            Area area = Area;
            if (character == null || area == null) return false;
            if (x < 0 || y < 0 || x >= area.Width || y >= area.Height) return false;
            a0l.a(character, area.Game, new Microsoft.Xna.Framework.Vector3(x, y, 0f), null, true);
            return true;
        }

        /// <summary>This one's defence profile.</summary>
        public DefenseStats Defense
        {
            get
            {
                // A fresh DefenseStats is built over sheet.a6() on every read.
                efk sheet = GameData;
                return sheet == null ? null : new DefenseStats(sheet.a6());
            }
        }

        /// <summary>Whether the secondary weapon is the one attacks use.</summary>
        public bool UsingSecondaryWeapon
        {
            get
            {
                efk sheet = GameData;
                // The current weapon key is read by reflection from sheet.u() and comes back
                // boxed, so Equals is used rather than ==.
                return sheet != null && Equals(CancelHooks.CurrentWeapon.GetValue(sheet.u()), WeaponKey.Secondary);
            }
        }

        /// <summary>Switches between the primary and secondary weapons.</summary>
        public bool SwitchWeapons()
        {
            efk sheet = GameData;
            if (sheet == null || Simulation.Refuses("SwitchWeapons")) return false;
            // Toggles between the two weapons with u().k(); no fight or turn check is made here.
            sheet.u().k();
            return true;
        }

        /// <summary>Where in turn order this one acts. Zero when there is no sheet.</summary>
        public int Initiative
        {
            get
            {
                efk sheet = GameData;
                // Reads u().ay() on each call, so the value follows the sheet as it stands.
                return sheet == null ? 0 : sheet.u().ay();
            }
        }

        /// <summary>Gives this one the sheet from a character file, keeping its health (up to the new
        /// maximum) and its prepared turn in a running fight. Refused for the player and for a character
        /// without a player-style sheet.</summary>
        public bool ReplaceSheet(string path)
        {
            // Needs a current sheet of the au2 kind, a non-player, an existing file, a found
            // SheetProvider field and no refusal; any one failing returns false before anything
            // changes.
            var entity = Entity as c5x;
            amc creature = entity == null ? null : entity.GetAspect<amc>();
            au2 old = creature == null ? null : creature.aa() as au2;
            if (old == null || IsPlayer || !System.IO.File.Exists(path) || World.SheetProvider == null || Simulation.Refuses("ReplaceSheet")) return false;
            // The file is read by a static reflected call and its sheet taken from the result; a
            // file whose sheet is not au2 gives false with the character untouched.
            object file = World.ReadFile.Invoke(null, new object[] { path });
            au2 sheet = file == null ? null : World.FileSheet.GetValue(file) as au2;
            if (sheet == null) return false;
            // Health must be read before the swap, since the Health property reads whatever sheet
            // the entity has at the time.
            float health = Health;
            // Passes old.be() on to the new sheet, then binds the new sheet to this entity.
            sheet.b(old.be());
            sheet.a(entity);
            // Swaps the provider on the amc aspect, so every later aa() call, and with it Data,
            // returns the new sheet.
            World.SheetProvider.SetValue(creature, new StandAloneProvider<efk>(sheet));
            // bl() runs after the swap, as SetBaseAbility and SetBaseSkill call it after changing
            // a value.
            sheet.bl();
            // Clamped to the new ceiling: 80 kept on a sheet with maximum 60 becomes 60, while 40
            // stays 40. The Health setter does nothing for a dead one.
            Health = Math.Min(health, MaxHealth);
            FightKeepsUp(old, sheet);
            return true;
        }

        /// <summary>Moves a prepared turn in the running fight from the old sheet to the new one.</summary>
        private static void FightKeepsUp(efk old, efk now)
        {
            // Fighters is null when no field of the right type was found, and then nothing is
            // moved.
            var manager = Combat.Manager;
            var turns = manager == null || Fighters == null ? null : Fighters.GetValue(manager) as Dictionary<efk, d4n>;
            d4n turn;
            // The manager keys prepared turns by sheet object, so without this re-keying the turn
            // would stay under the old sheet, which the creature no longer returns.
            if (turns == null || !turns.TryGetValue(old, out turn)) return;
            turns.Remove(old);
            turns[now] = turn;
        }

        /// <summary>Whether this one has a player-style sheet.</summary>
        public bool HasPlayerSheet
        {
            get
            {
                // Any entity that is not a c5x, or lacks an amc aspect, counts as having none.
                amc creature = Entity is c5x ? ((c5x)Entity).GetAspect<amc>() : null;
                return creature != null && creature.aa() is au2;
            }
        }

        /// <summary>Writes this one's sheet to a character file, dated now.</summary>
        public bool ExportTo(string path)
        {
            // Uses the local clock for the date.
            return ExportTo(path, DateTime.Now);
        }

        /// <summary>Writes this one's sheet to a character file with the given date.</summary>
        public bool ExportTo(string path, DateTime made)
        {
            // Needs an au2 sheet, the cnk service and a non-null aqu(), which supplies the
            // difficulty written below.
            var entity = Entity as c5x;
            amc creature = entity == null ? null : entity.GetAspect<amc>();
            au2 sheet = creature == null ? null : creature.aa() as au2;
            cnk game = bpo.GetService<cnk>();
            if (sheet == null || game == null || game.aqu() == null) return false;
            // The file is filled field by field through reflection: a clone of dm9.d, a copy of
            // the list from dk2.b(), the sheet, the date and the difficulty.
            ajk file = new ajk();
            World.FileVersion.SetValue(file, (Version)dm9.d.Clone());
            World.FileDlcs.SetValue(file, new List<string>(dk2.b()));
            World.FileSheet.SetValue(file, sheet);
            World.FileDate.SetValue(file, made);
            World.FileDifficulty.SetValue(file, game.aqu().m());
            // The folder is made here in case it does not exist yet.
            string folder = System.IO.Path.GetDirectoryName(path);
            // An empty folder means the path has no directory part, and nothing is created.
            if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder);
            // main.amy() here is paired with main.amx() in the outer finally, so it is undone even
            // when writing throws; it applies only when entity.o() holds.
            ps main = entity.o() ? bpo.GetService<ps>() : null;
            su previous = entity.GetAspect<su>();
            // When bb() is true, creature.al() and previous.l() run before the write and are
            // undone by w() and n() in the inner finally, also when the write fails.
            bool borrowed = entity.bb();
            if (main != null) main.amy();
            try
            {
                if (borrowed)
                {
                    creature.al();
                    if (previous != null) previous.l();
                }
                // A failure inside the reflected write arrives as a TargetInvocationException and
                // leaves the method after both finally blocks, so true is returned only after a
                // write that did not throw.
                try { World.WriteFile.Invoke(file, new object[] { path }); }
                finally
                {
                    if (borrowed)
                    {
                        creature.w();
                        if (previous != null) previous.n();
                    }
                }
            }
            finally
            {
                if (main != null) main.amx();
            }
            return true;
        }

        /// <summary>Id of this one's game object, for telling one from another.</summary>
        public string EntityId => ((cae)Entity).qe().ToString();

        /// <summary>Which way this one is facing, as the game's direction number.</summary>
        public int Facing => (int)Entity.ao();

        /// <summary>The tile this one is walking to, else null.</summary>
        public Microsoft.Xna.Framework.Point? WalkTarget
        {
            get
            {
                // Gets the entity's current order through the ny aspect; a qy that is not itself
                // an em1 is unwrapped once via aa().
                c5x character = Entity as c5x;
                ny receiving = character == null ? null : character.GetAspect<ny>();
                object current = receiving == null ? null : receiving.a();
                if (current is qy && !(current is em1)) current = ((qy)current).aa();
                ak1 tile = (current as djk)?.fm() as ak1;
                // An order aimed at a tile gives that tile directly.
                if (tile != null) return tile.n();
                var walk = current as em1;
                // For an em1 walk, its private qy field is read by reflection and the last bpr
                // step is taken as the goal. WalkSteps being null gives null here.
                qy course = walk == null || WalkSteps == null ? null : WalkSteps.GetValue(walk) as qy;
                bpr last = course == null ? null : course.ad().OfType<bpr>().LastOrDefault();
                if (last == null) return null;
                Microsoft.Xna.Framework.Vector3 at = last.f();
                // Floored to a tile, so a last step at (12.7, 4.2) gives (12, 4).
                return new Microsoft.Xna.Framework.Point((int)Math.Floor(at.X), (int)Math.Floor(at.Y));
            }
        }

        /// <summary>Whether this one is walking right now, along a step or a whole course.</summary>
        public bool IsWalking
        {
            get
            {
                // Same unwrapping as WalkTarget; only an em1 order counts as walking.
                c5x character = Entity as c5x;
                ny receiving = character == null ? null : character.GetAspect<ny>();
                object current = receiving == null ? null : receiving.a();
                if (current is qy && !(current is em1)) current = ((qy)current).aa();
                return current is em1;
            }
        }

        /// <summary>Starts this one using the object with that id — close the door, take the exit, work
        /// the panel — as the game's own use order does. Refused when the object is not there.</summary>
        public bool UseObject(string entityId)
        {
            // The id must parse as a Guid and name a c5x with a bim aspect in this area's game;
            // the use is started through the stepping aspect with values the bim aspect supplies.
            var entity = Entity as c5x;
            Area area = Area;
            ale stepping = entity == null ? null : entity.GetAspect<ale>();
            Guid anchor;
            if (stepping == null || area == null || !Guid.TryParse(entityId, out anchor)) return false;
            var target = area.Game.a(anchor) as c5x;
            bim thing = target == null ? null : target.GetAspect<bim>();
            if (thing == null) return false;
            return stepping.b(target, thing.t(), 1, thing.y(), null) != null;
        }

        /// <summary>Starts a conversation with another character. Refused when either one cannot talk.</summary>
        public bool TalkTo(Character npc)
        {
            // Both sides need a j7 aspect; once speaking.a is called the result is always true,
            // since its outcome is not checked.
            var here = Entity as c5x;
            var there = npc == null ? null : npc.Entity as c5x;
            j7 speaking = here == null ? null : here.GetAspect<j7>();
            j7 spoken_to = there == null ? null : there.GetAspect<j7>();
            if (speaking == null || spoken_to == null || Simulation.Refuses("TalkTo")) return false;
            speaking.a(spoken_to, false, null, false);
            return true;
        }

        /// <summary>Uses an ability the way the game's own action bar does. abilityId names the
        /// ability's class in the loaded game including its namespace; itemId, when given, names the
        /// item by its id, else the first carried or equipped item that grants the ability is used;
        /// target is a Character, a tile (Point) of the area, or null, which aims at this one.</summary>
        public bool UseAbility(string abilityId, string itemId, object target)
        {
            var entity = Entity as c5x;
            amc creature = entity == null ? null : entity.GetAspect<amc>();
            Area area = Area;
            // abilityId must be a full type name in the assembly that defines c3n; an unknown name
            // gives a null type and false. dgk.c supplies the ability instance.
            var type = string.IsNullOrEmpty(abilityId) ? null : typeof(c3n).Assembly.GetType(abilityId);
            c3n ability = type == null ? null : dgk.c(type);
            if (creature == null || ability == null || Simulation.Refuses("UseAbility")) return false;
            coh item = null;
            // The pool is the sheet's m().z2() items plus coh items in w().d(); an id match wins
            // when an itemId is given, else the first item whose grants include this very ability
            // instance, matched by reference. With no itemId and no granting item the ability is
            // built without an item.
            bool named = !string.IsNullOrEmpty(itemId);
            if (named || creature.aa() != null)
            {
                Guid anchor;
                Guid.TryParse(itemId, out anchor);
                efk sheet = creature.aa();
                var pool = sheet.m().z2().Concat(sheet.w().d().Select(s => s.pp()).OfType<coh>()).ToList();
                item = (named ? pool.FirstOrDefault(i => i.qe() == anchor) : null)
                    ?? pool.FirstOrDefault(i => i.agj() != null && i.agj().a2() != null && i.agj().a2().Any(u => ReferenceEquals(u.d(), ability)));
                if (named && item == null) return false;
            }
            // A Point target needs the area; any other target type, or a Point with no area, keeps
            // aiming at this one.
            object focus = entity;       // no target: aimed at this one
            if (target is Character) focus = ((Character)target).Entity;
            else if (target is Microsoft.Xna.Framework.Point && area != null) focus = Areas.Tile(area.Game, ((Microsoft.Xna.Framework.Point)target).X, ((Microsoft.Xna.Framework.Point)target).Y);
            // Two kinds of result are handled: eu7, checked with yw() and started by cp.b at the
            // focus, and bl6, checked with yw() and started by cp.a with no target.
            av stock = ecf.a(ability, new eru(new EntityAspectReference<amc, amc>(creature)), item);
            var ready = stock as eu7;
            if (ready != null)
            {
                if (!ready.yw())
                {
                    // The log line lists the values behind the refusal so a failed use can be
                    // diagnosed without a debugger.
                    Log.Write("ability " + ability.GetType().Name + " for " + Name
                        + ": not usable now (ready " + ready.t() + ", allowed " + ready.r() + ", cooled "
                        + ready.x() + ", in control " + creature.aa().v() + ", item " + (item != null) + ")");
                    return false;
                }
                if (cp.b(ready, entity, focus) == null)
                {
                    Log.Write("ability " + ability.GetType().Name + " for " + Name
                        + ": refused at " + (focus is ak1 ? "a tile" : "a character"));
                    return false;
                }
                return true;
            }
            var charge = stock as bl6;
            // This kind ignores the focus worked out above.
            if (charge != null) return charge.yw() && cp.a(charge, entity, false) != null;
            Log.Write("ability " + ability.GetType().Name + ": not an ability that can be used ("
                + (stock == null ? "none" : stock.GetType().Name) + ")");
            return false;
        }

        /// <summary>Reloads the equipped weapon from the inventory with the game's reload ability.
        /// False when the game refuses the action.</summary>
        public bool Reload()
        {
            // True when d3k.a returns non-null for this sheet and creature.
            amc creature = Entity is c5x ? ((c5x)Entity).GetAspect<amc>() : null;
            if (creature == null || Simulation.Refuses("Reload")) return false;
            return d3k.a(creature.aa(), creature) != null;
        }

        /// <summary>Takes the exit on a tile of the current area. True when there is an enabled exit
        /// there and the order was given.</summary>
        public bool TakeExitAt(int x, int y)
        {
            // Bounds are checked against area.Width and area.Height before the exit table is asked
            // about this zone, area name and tile.
            var entity = Entity as c5x;
            Area area = Area;
            ale stepping = entity == null ? null : entity.GetAspect<ale>();
            if (stepping == null || area == null || x < 0 || y < 0 || x >= area.Width || y >= area.Height) return false;
            if (!Exits.IsEnabled(World.ZoneId, area.Name, x, y)) return false;
            ak1 tile = Areas.Tile(area.Game, x, y);
            // b0j entries on the tile are used first, cdo entries only when there are none; the
            // first entry found is the one taken.
            var entries = tile.a(typeof(b0j));
            if (entries == null || entries.Count == 0) entries = tile.a(typeof(cdo));
            if (entries == null || entries.Count == 0) return false;
            // The value returned by stepping.a is not checked, so true means only that an order
            // was given.
            stepping.a(tile, entries[0]);
            return true;
        }

        /// <summary>Puts this one at a point of the current area; facing is one of the game's eight
        /// directions (0 to 7), and left alone when left out. False when this one is not in an area.</summary>
        public bool PlaceAt(Microsoft.Xna.Framework.Vector3 at, int facing = -1)
        {
            var entity = Entity as c5x;
            Area area = Area;
            if (entity == null || area == null) return false;
            // Facing outside 0 to 7, including the default -1, passes null and keeps the current
            // facing; 8 is treated the same as leaving it out.
            a0l.a(entity, area.Game, at, facing >= 0 && facing <= 7 ? (HorizontalDirection?)facing : null, false);
            return true;
        }

        // One wrapper per game character, for the life of the game: scripts get the same
        // object back rather than a fresh one per query.
        internal static Character Of(b0b entity)
        {
            // ConditionalWeakTable holds the entity weakly and GetValue adds an entry atomically,
            // so concurrent callers get the same wrapper.
            return entity == null ? null : Wrappers.GetValue(entity, e => new Character(e));
        }

        /// <summary>The game's own object behind this character.</summary>
        public object GameObject => Entity;

        public bool IsPlayer => Entities.IsPlayer(Entity);

        /// <summary>How see-through this one is, in [0.0, 1.0]: full unless the game has said otherwise.</summary>
        public float Opacity { get { c5x character = Entity as c5x; return character == null ? 1f : (character.ajl() ?? 1f); } }

        public bool IsHostile => Entities.IsHostile(Entity);

        /// <summary>
        /// The same map position WalkTick measures arrival against and CanSee rounds to a tile.
        /// </summary>
        public Microsoft.Xna.Framework.Vector3 Position => Entities.MapPosition(Entity);

        /// <summary>Makes this one follow another, three tiles off by default.</summary>
        public void Follow(Character leader, int distance = 3)
        {
            World.SetFollow(this, leader, distance, false);
        }

        /// <summary>As above, plus whether it is to carry the pair onward when the leader travels.</summary>
        public void Follow(Character leader, int distance, bool travels)
        {
            World.SetFollow(this, leader, distance, travels);
        }

        /// <summary>Stops this one following.</summary>
        public void StopFollowing()
        {
            // A null leader with distance 0 is how World.SetFollow is told to stop.
            World.SetFollow(this, null, 0, false);
        }

        /// <summary>Whether this one is following someone right now.</summary>
        public bool IsFollowing => World.IsFollowing(this);

        /// <summary>
        /// Resolved on every read, so it follows the entity between areas; null when it is in none.
        /// </summary>
        public Area Area => Area.Of(Entities.AreaOf(Entity));

        /// <summary>The rectangle this one is drawn within, null while off screen or off the map.</summary>
        public Microsoft.Xna.Framework.Rectangle? ScreenBounds => World.ScreenBoundsOf(Entity);

        public Attitude Attitude => Entities.AttitudeOf(Entity);

        /// <summary>The colour of the outline drawn around this one.</summary>
        public Microsoft.Xna.Framework.Color OutlineColor => Party.ColorOf(this) ?? Entities.OutlineColor(Entity);

        /// <summary>The game sheet behind this one.</summary>
        internal efk GameData => Data;

        /// <summary>
        /// Resolved on every read rather than cached, so it reflects a sheet swapped in by
        /// ReplaceSheet. Null for anything that is not a character.
        /// </summary>
        private efk Data
        {
            get
            {
                var c = Entities.Character(Entity);
                return c == null ? null : c.GetAspect<amc>().aa();
            }
        }

        /// <summary>
        /// Used by setters and changing methods so that a write on something without a sheet throws
        /// instead of being silently dropped.
        /// </summary>
        private efk Need
        {
            get { var d = Data; if (d == null) throw new System.InvalidOperationException("not a character"); return d; }
        }

        /// <summary>A name the game doesn't know, said once rather than on every call.</summary>
        private static int Unknown(string kind, string name)
        {
            // Keys are kind and name, compared ignoring case, so "Skill:Stealth" warns once
            // however it is spelled later; 0 is returned in every case. The lock guards the shared
            // set.
            lock (warnedNames) { if (!warnedNames.Add(kind + ":" + name)) return 0; }
            Log.Warn("Character." + kind + ": the game has no " + kind.ToLowerInvariant() + " \"" + name + "\" (read as 0; names are the game's English ones: SkillNames, AbilityNames)");
            return 0;
        }

        /// <summary>
        /// True exactly when Data is non-null, which is when the defaulting reads give real values.
        /// </summary>
        public bool HasStats => Data != null;

        /// <summary>Whether a conversation can be started with this one right now: it can talk, has a
        /// sheet and is not dead.</summary>
        public bool CanTalk
        {
            get
            {
                var c = Entity as c5x;
                // Needs a j7 aspect, a sheet and not being dead; TalkTo itself checks only the
                // aspects.
                return c != null && c.GetAspect<j7>() != null && HasStats && !IsDead;
            }
        }

        /// <summary>The game's id for this kind of character.</summary>
        public string Id
        {
            // Null without a sheet; LegacyKey falls back to the name instead.
            get { var d = Data; return d == null ? null : d.ab(); }
        }

        /// <summary>The blueprint this one is running from: the one recorded on its placement where
        /// that is a path, else the one the entity carries. Null when nothing is recorded.</summary>
        internal string KnownBlueprint
        {
            get
            {
                var placement = World.PlacementOf(Entity);
                // The placement's record is trusted only when it holds a slash or backslash, as in
                // "Monsters/Rat", which gives "monsters\rat"; a bare name falls through to the
                // entity's own.
                if (placement != null && placement.Blueprint != null && (placement.Blueprint.Contains("\\") || placement.Blueprint.Contains("/")))
                {
                    return NormBlueprint(placement.Blueprint);
                }
                return BlueprintOf(Entity);
            }
        }

        /// <summary>The blueprint behind a character entity, in the normalised form.</summary>
        internal static string BlueprintOf(b0b entity)
        {
            // Null or empty names from the a6p aspect both come back as null.
            a6p body = entity == null ? null : entity.GetAspect<a6p>();
            string name = body == null ? null : body.b();
            return string.IsNullOrEmpty(name) ? null : NormBlueprint(name);
        }

        /// <summary>A blueprint in one comparable form — the path with its separators folded to the same
        /// slash, its case dropped and a leading "locale" folder left off, so the same template is one string.</summary>
        internal static string NormBlueprint(string path)
        {
            if (path == null) return null;
            // "/Locale/NPCs/Guard/" becomes "locale\npcs\guard" after folding, trimming and
            // lowering, then loses its first seven characters to give "npcs\guard". Lowering first
            // lets any case of "Locale" match, and only one leading such folder is removed.
            string norm = path.Replace('/', '\\').Trim('\\').ToLowerInvariant();
            return norm.StartsWith("locale\\") ? norm.Substring(7) : norm;
        }

        /// <summary>The game's sheet id, else the name.</summary>
        internal string LegacyKey
        {
            get
            {
                var sheet = Data;
                string id = sheet == null ? null : sheet.ab();
                // An empty id counts as missing as well as a null one.
                return string.IsNullOrEmpty(id) ? Name : id;
            }
        }

        /// <summary>True if this one is in an area; a failing lookup says false too.</summary>
        public bool IsInWorld { get { try { return Area != null; } catch { return false; } } }

        /// <summary>The sheet's custom name where it has one, else its name.</summary>
        public string Name { get { var d = Data; return d == null ? Entities.Name(Entity) : (d.a0() ?? d.Name); } set { Need.Name = value; ((cae)Entity).q(value); } }

        /// <summary>
        /// Zero without a sheet.
        /// </summary>
        public int Level { get { var d = Data; return d == null ? 0 : d.q(); } }

        /// <summary>
        /// Reads null without a sheet, while setting goes through Need and throws; SetSide sets it
        /// for two of its sides.
        /// </summary>
        public string Faction { get { var d = Data; return d == null ? null : d.bm(); } set { Need.e(value); } }

        /// <summary>Whether this one is passive.</summary>
        public bool Passive { get { var d = Data; return d != null && d.bb(); } set { Need.c(value); } }

        /// <summary>The game's own word for whether this one is dead.</summary>
        public bool IsDead { get { var d = Data; return d != null && d.p(); } }

        /// <summary>Whether the game has this one fighting right now.</summary>
        public bool IsInCombat { get { var d = Data; return d != null && d.ap(); } }

        /// <summary>Kills this one outright, unless already dead. A wound in bulk is <see cref="Health"/>.</summary>
        public void Kill()
        {
            // Checking IsDead first makes a second call do nothing. Without a sheet IsDead is
            // false, so Need throws.
            if (!IsDead) Need.a(null, null, false);
        }

        /// <summary>Whether this one can see another, there and then — the game's own sight test at the
        /// tile the other occupies. False for either one not in an area, or met in another one.</summary>
        public bool CanSee(Character other)
        {
            var sighting = Entity as c5x;
            bm6 sight = sighting == null ? null : sighting.GetAspect<bm6>();
            Area targeted = other == null ? null : other.Area;
            // Both characters must be in areas that share the same Game object by reference.
            if (sight == null || targeted == null || Area == null || !ReferenceEquals(targeted.Game, Area.Game)) return false;
            Microsoft.Xna.Framework.Vector3 at = other.Position;
            // Rounded to the nearest tile with Math.Round, which rounds halves to even: (3.6, 2.4)
            // gives (4, 2), and 2.5 gives 2 while 3.5 gives 4.
            ak1 spot = Areas.Tile(targeted.Game, (int)System.Math.Round(at.X), (int)System.Math.Round(at.Y));
            return spot != null && sight.a(spot);
        }

        /// <summary>This one's sight range. Zero without a game sheet.</summary>
        public float SightRange
        {
            // Zero without a sheet.
            get { var d = Data; return d == null ? 0f : d.ay(); }
        }

        /// <summary>Whether this one has noticed another; <see cref="CanSee"/> checks the sight outright.</summary>
        public bool HasNoticed(Character other)
        {
            var spotter = Entity as c5x;
            var seen = other == null ? null : other.Entity as c5x;
            bm6 sight = spotter == null ? null : spotter.GetAspect<bm6>();
            amc body = seen == null ? null : seen.GetAspect<amc>();
            // Asks this one's bm6 aspect about the other's amc aspect; unlike CanSee, areas are
            // not compared.
            return sight != null && body != null && sight.e(body);
        }

        /// <summary>Current hit points; setting it is how to wound or heal in bulk. Zero on anything
        /// without a game sheet, and a dead one's won't be set — see <see cref="Kill"/>.</summary>
        public float Health { get { var d = Data; return d == null ? 0f : d.a6().q().zo(); } set { if (!IsDead) Need.a6().q().zp(value); } }

        /// <summary>The ceiling <see cref="Health"/> grows toward.</summary>
        public float MaxHealth { get { var d = Data; return d == null ? 0f : d.a6().q().zm(); } }

        /// <summary>The resistances by damage type: threshold and percent. Empty on anything without a
        /// game sheet.</summary>
        public System.Collections.Generic.IDictionary<string, Resistance> Resistances
        {
            get
            {
                // A new dictionary on every read, so changes to it do not reach the game.
                var at = new System.Collections.Generic.Dictionary<string, Resistance>();
                if (Data == null) return at;
                // Keys are the game's keys as strings; a c() of 0.3 gives a Percent of 30.
                foreach (var pair in Need.a6().af()) at[pair.Key.ToString()] = new Resistance { Threshold = pair.Value.a(), Percent = (int)System.Math.Round(pair.Value.c() * 100) };
                return at;
            }
        }

        /// <summary>This one's detection. Zero on anything without a game sheet.</summary>
        public int Detection { get { var d = Data; return d == null ? 0 : d.z(); } }

        /// <summary>The ability by name — the game's keys, see AbilityNames.</summary>
        public int Ability(string name) { var d = Data; if (d == null) return 0; var s = d.BaseAbilities.a(name); return s == null ? Unknown("Ability", name) : s.g(); }
        /// <summary>
        /// Same lookup as Ability, but reads f() where Ability reads g().
        /// </summary>
        public int BaseAbility(string name) { var d = Data; if (d == null) return 0; var s = d.BaseAbilities.a(name); return s == null ? Unknown("Ability", name) : s.f(); }
        /// <summary>
        /// Unlike the reads, an unknown name throws ArgumentException instead of warning and
        /// returning 0; bl() runs after the value is set.
        /// </summary>
        public void SetBaseAbility(string name, int value)
        {
            var s = Need.BaseAbilities.a(name);
            if (s == null) throw new System.ArgumentException("no ability " + name);
            s.a(value); Need.bl();
        }

        /// <summary>
        /// The skill table comes from bn(); unknown names warn once and read as 0.
        /// </summary>
        public int Skill(string name) { var d = Data; if (d == null) return 0; var s = d.bn().a(name); return s == null ? Unknown("Skill", name) : s.g(); }
        /// <summary>
        /// Reads f() where Skill reads g(), as BaseAbility does for abilities.
        /// </summary>
        public int BaseSkill(string name) { var d = Data; if (d == null) return 0; var s = d.bn().a(name); return s == null ? Unknown("Skill", name) : s.f(); }

        /// <summary>Sets a skill's base value by its game name.</summary>
        public void SetBaseSkill(string name, int value)
        {
            // Throws for an unknown name and calls bl() after setting, as SetBaseAbility does.
            var s = Need.bn().a(name);
            if (s == null) throw new System.ArgumentException("no skill " + name);
            s.a(value); Need.bl();
        }

        /// <summary>The game's skill keys.</summary>
        public IList<string> SkillNames { get { var d = Data; return d == null ? new List<string>() : d.bn().Select(k => k.fh()).ToList(); } }

        /// <summary>Skill points left to spend. Zero without a player sheet; set values below 0 are taken as 0.</summary>
        public int SkillPoints { get { var d = Data as e3q; return d == null ? 0 : d.h(); } set { var d = Data as e3q; if (d != null) d.d(System.Math.Max(0, value)); } }

        /// <summary>Feat points left to spend. Zero without a player sheet.</summary>
        public int FeatPoints { get { var d = Data as e3q; return d == null ? 0 : d.j(); } set { var d = Data as e3q; if (d != null) d.f(System.Math.Max(0, value)); } }

        /// <summary>Ability points left to spend. Zero without a player sheet.</summary>
        public int AbilityPoints { get { var d = Data as e3q; return d == null ? 0 : d.g(); } set { var d = Data as e3q; if (d != null) d.b(System.Math.Max(0, value)); } }

        /// <summary>The feats this one has, by the game's names. Empty without a game sheet.</summary>
        public IList<string> Feats { get { var d = Data; return d == null ? new List<string>() : d.aj().Select(f => ck.a(f.GetType())).ToList(); } }

        /// <summary>Whether this one can level up now.</summary>
        public bool CanLevelUp { get { var d = Data as e3q; return d != null && c2h.a(d); } }

        /// <summary>Levels up, as the game's own level-up does. False when it cannot level up now, or
        /// there is no player sheet.</summary>
        public bool GainLevel()
        {
            // Only an e3q sheet can level; c2h.a decides whether it may now, and d.k() does the
            // level-up.
            var d = Data as e3q;
            if (d == null || !c2h.a(d) || Simulation.Refuses("GainLevel")) return false;
            d.k(); return true;
        }

        /// <summary>Raises an ability by its game name, spending what the game costs.</summary>
        public bool RaiseAbility(string name)
        {
            // Costs and checks are left to PointRules; false covers no player sheet, refusal and a
            // raise the rules reject.
            var d = Data as e3q;
            return d != null && !Simulation.Refuses("RaiseAbility") && PointRules.RaiseAbility(d, name);
        }

        /// <summary>Raises a skill by its game name, spending what the game costs.</summary>
        public bool RaiseSkill(string name)
        {
            // As RaiseAbility, for skills.
            var d = Data as e3q;
            return d != null && !Simulation.Refuses("RaiseSkill") && PointRules.RaiseSkill(d, name);
        }

        /// <summary>Takes a feat by name, spending a feat point, where it can be taken; false otherwise.</summary>
        public bool TakeFeat(string name)
        {
            // A point must be available before anything else is tried, so a sheet at 0 feat points
            // gets false at once.
            var d = Data as e3q;
            if (d == null || d.j() <= 0 || Simulation.Refuses("TakeFeat")) return false;
            // The given name is resolved through PointRules.Find and then turned into the game's
            // key with ck.a, which Feats.CanTake and Feats.Give use.
            var feat = PointRules.Find(d, name);
            string sheet = feat == null ? null : ck.a(feat.GetType());
            if (sheet == null || !UnderRailWorks.Feats.CanTake(this, sheet) || !UnderRailWorks.Feats.Give(this, sheet)) return false;
            // The point is spent only after Give succeeds: 2 points become 1. The earlier check
            // keeps the count from going below 0.
            d.f(d.j() - 1);
            return true;
        }

        /// <summary>
        /// The names come from d() of each base ability; empty without a sheet.
        /// </summary>
        public IList<string> AbilityNames { get { var d = Data; return d == null ? new List<string>() : d.BaseAbilities.Select(a => a.d()).ToList(); } }

        /// <summary>Whether this one has a feat, by the game's spelled name or the feat's key.</summary>
        public bool HasFeat(string name) { var d = Data; return d != null && d.aj().Any(f => string.Equals(f.f(), name, System.StringComparison.OrdinalIgnoreCase) || string.Equals(ck.a(f.GetType()), name, System.StringComparison.OrdinalIgnoreCase)); }

        /// <summary>The player's sheet, or null: ability and skill points, level, feats.</summary>
        internal e3q PlayerData => Data as e3q;

        /// <summary>Experience. Zero without a player sheet.</summary>
        public int Xp { get { var d = Data as e3q; return d == null ? 0 : d.i(); } }
        /// <summary>
        /// The player goes through awq.a; anyone else gets experience only with an e3q sheet, and
        /// otherwise nothing happens, with no error.
        /// </summary>
        public void GiveXp(int amount, string reason = null)
        {
            if (Simulation.Refuses("GiveXp")) return;
            if (IsPlayer) { awq.a(amount, reason); return; }
            amc to = (Entity as c5x)?.GetAspect<amc>();
            if (to != null && to.aa() is e3q) to.a(amount, reason);
        }

        /// <summary>The game's own pack and equipment slots.</summary>
        public Inventory Inventory
        {
            // Both helpers are built once and kept on this wrapper.
            get { return inventory ?? (inventory = new Inventory(() => Data)); }
        }

        public Equipment Equipment
        {
            get { return equipment ?? (equipment = new Equipment(() => Data)); }
        }

        /// <summary>True when that is this one's equipment.</summary>
        internal bool HasGear(acd gear)
        {
            // Compared by reference with the sheet's w(), the same object UseAbility takes
            // equipped items from.
            efk d = Data;
            return d != null && object.ReferenceEquals(d.w(), gear);
        }

        public override string ToString()
        {
            // Never throws, so logging and debugging views can print any wrapper; a null name
            // shows as "?".
            try { return Name ?? "?"; }
            catch { return "?"; }
        }

        /// <summary>How this one sees another, in the game's terms.</summary>
        public Attitude AttitudeTo(Character other)
        {
            try
            {
                // A missing character on either side gives None, while any exception gives
                // Neutral.
                var me = Entities.Character(Entity);
                var them = other == null ? null : Entities.Character(other.Entity);
                if (me == null || them == null) return Attitude.None;
                var game = bpo.GetService<cnk>();
                var definitions = game == null || game.aqu() == null ? null : game.aqu().ac();
                // This one's sheet is asked how it feels toward the other's faction, read with
                // bm(), using aqu().ac() when available and null otherwise.
                var felt = me.GetAspect<amc>().aa().a(definitions, them.GetAspect<amc>().aa().bm());
                return ToAttitude(felt);
            }
            catch { return Attitude.Neutral; }
        }

        /// <summary>Sets the attitude to a faction; None clears it.</summary>
        public void SetAttitudeToFaction(string faction, Attitude attitude)
        {
            // None clears the faction's entry; any other value is shifted down by one into h, the
            // reverse of ToAttitude.
            if (attitude == Attitude.None) { Need.c(faction); return; }
            Need.a(faction, (h)((int)attitude - 1));
        }

        /// <summary>
        /// h values 0 to 4 map to Attitude values 1 to 5, so h 2 gives Attitude value 3; anything
        /// else reads as Neutral.
        /// </summary>
        private static Attitude ToAttitude(h a) { int value = (int)a; return value >= 0 && value <= 4 ? (Attitude)(value + 1) : Attitude.Neutral; }

        /// <summary>Sets the attitude to the player's faction; None clears it.</summary>
        public void SetAttitudeToPlayer(Attitude attitude)
        {
            // The same mapping as SetAttitudeToFaction, keyed by asp.a.
            if (attitude == Attitude.None) { Need.c(asp.a); return; }
            Need.a(asp.a, (h)((int)attitude - 1));
        }

        /// <summary>Puts this one on a side in combat: passivity, faction and attitudes to the player
        /// and the player's allies.</summary>
        public void SetSide(Side side)
        {
            // Every case writes through setters built on Need, so a character without a sheet
            // throws. A Side value not listed changes nothing.
            switch (side)
            {
                case Side.Neutral:     Passive = true;  SetAttitudeToPlayer(Attitude.Neutral);  SetAttitudeToFaction("playerNativeAlly", Attitude.None);    break;
                case Side.Hostile:     Passive = false; SetAttitudeToPlayer(Attitude.Hostile);  SetAttitudeToFaction("playerNativeAlly", Attitude.Hostile); break;
                // Moves the character into "works_spawn", hostile to the player but with no set
                // attitude toward "playerNativeAlly".
                case Side.PlayerOnly:  Passive = false; Faction = "works_spawn";  SetAttitudeToPlayer(Attitude.Hostile);  SetAttitudeToFaction("playerNativeAlly", Attitude.None);    break;
                // Joins "playerNativeAlly" and clears both attitudes rather than setting them.
                case Side.Ally:        Passive = false; Faction = "playerNativeAlly"; SetAttitudeToPlayer(Attitude.None);     SetAttitudeToFaction("playerNativeAlly", Attitude.None);    break;
            }
        }

        /// <summary>This one speaks a line, the game's own way.</summary>
        public bool Say(string text, bool interrupt = true)
        {
            var entity = Entity as c5x;
            if (entity == null) return false;
            // a placed character without a speech aspect is given one
            c0s speech = entity.GetAspect<c0s>();
            // Only a placed character is given a new speech aspect; an unplaced one without one
            // returns false.
            if (speech == null && World.IsPlaced(entity))
            {
                speech = new c0s(entity);
                entity.SetAspect<c0s>(speech);
            }
            if (speech == null) return false;
            // Invoked by reflection with the text, the interrupt flag and two nulls; true means
            // only that the call returned.
            SayMethod.Invoke(speech, new object[] { text, interrupt, null, null });
            return true;
        }

        /// <summary>
        /// Written by WalkTo and read and pruned by WalkTick, both under a lock on this dictionary.
        /// Keyed by wrapper, and Of gives one wrapper per entity, so a character has at most one
        /// walk.
        /// </summary>
        internal static readonly System.Collections.Generic.Dictionary<Character, Walk> Walks = new System.Collections.Generic.Dictionary<Character, Walk>();

        /// <summary>
        /// X and Y are the target tile, Tries the restarts so far, Idle the seconds stopped since
        /// the last restart; a class so WalkTick can change it in place.
        /// </summary>
        internal sealed class Walk
        {
            public int X, Y, Tries;
            public double Idle;
        }

        /// <summary>The game's own method behind a spoken line.</summary>
        private static readonly System.Reflection.MethodInfo SayMethod = typeof(c0s).GetMethods().First(m => m.Name == "a" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(string));
        /// <summary>The fight manager's prepared turns by sheet.</summary>
        private static readonly System.Reflection.FieldInfo Fighters = typeof(crp).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).FirstOrDefault(f => f.FieldType == typeof(System.Collections.Generic.Dictionary<efk, d4n>));
        /// <summary>
        /// The first private instance field of em1 typed qy, or null if there is none.
        /// </summary>
        private static readonly System.Reflection.FieldInfo WalkSteps = typeof(em1).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).FirstOrDefault(f => f.FieldType == typeof(qy));
        /// <summary>
        /// Weak keys: an entry goes when its entity is no longer referenced elsewhere.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<b0b, Character> Wrappers = new System.Runtime.CompilerServices.ConditionalWeakTable<b0b, Character>();
        /// <summary>
        /// Case-insensitive so one warning covers every spelling of a name.
        /// </summary>
        private static readonly HashSet<string> warnedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // --------------------------------------------------------------------
        // Status effects: the ones on the creature right now.

        /// <summary>The status effects store of this character's sheet.</summary>
        internal br5 Effects { get { return Need.a7(); } }

        /// <summary>The effects on this character at the moment — empty without a game sheet.</summary>
        public IList<StatusEffect> StatusEffects
        {
            get
            {
                // Each effect is wrapped together with the store it came from, in a new list that
                // is a snapshot at the time of reading.
                if (Data == null) return new List<StatusEffect>();
                var effects = Need.a7();
                return effects.d().Select(e => new StatusEffect(e, effects)).ToList();
            }
        }

        /// <summary>Whether the effect with that code is on this character right now.</summary>
        public bool HasStatusEffect(string code)
        {
            var d = Data;
            // Compares each effect's l() with the code, ignoring case; false without a sheet.
            return d != null && d.a7().d().Any(e => string.Equals(e.l(), code, StringComparison.OrdinalIgnoreCase));
        }

        // --------------------------------------------------------------------
        // Merchants: a character the game trades with.

        /// <summary>The shop behind this character, where the game considers it a merchant; null when it
        /// is not one.</summary>
        public Merchant Merchant
        {
            get
            {
                var entity = Entity as c5x;
                // A new Merchant is made on every read; having a dvp aspect is what makes one.
                return entity != null && entity.GetAspect<dvp>() != null ? new Merchant(this) : null;
            }
        }

        /// <summary>Makes the character one of the game's merchants, trading from the store of that
        /// name, and gives it a way to talk where it has none. Null when it is not placed.</summary>
        public Merchant MakeMerchant(string store)
        {
            var entity = Entity as c5x;
            // Only placed characters can be turned into merchants.
            if (entity == null || !World.IsPlaced(entity)) return null;
            var trade = entity.GetAspect<dvp>();
            if (trade == null)
            {
                trade = new dvp(entity);
                entity.SetAspect<dvp>(trade);
            }
            // A bn5 is added as the j7 aspect when there is none, so TalkTo and CanTalk can work
            // with the new merchant.
            if (entity.GetAspect<j7>() == null) entity.SetAspect<j7>(new bn5(entity));
            trade.b(store);
            trade.aqc(false);
            // Not null here, since the dvp aspect is now set.
            return Merchant;
        }

        /// <summary>This character's own stored values, kept on its sheet.</summary>
        public Variables Variables
        {
            get
            {
                return variables ?? (variables = new Variables(() =>
                {
                    var c = UnderRailWorks.Entities.Character(Entity);
                    // Resolved on each call, so after ReplaceSheet it reads the new sheet's a8();
                    // null when the entity is not a character or has no sheet.
                    return c == null || c.GetAspect<amc>().aa() == null ? null : c.GetAspect<amc>().aa().a8();
                }));
            }
        }
    }
}
