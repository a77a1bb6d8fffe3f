/*
 * Reads and changes the running battle through the object that Manager returns. Every query
 * fetches it again and returns an empty result unless it is non-null and ahg() is true. A
 * character's per-fighter record is a d4n, reached through the character's c5x entity, that
 * entity's amc aspect and the aspect's aa() data. AP, MP and the fighter are read and written on
 * that record through reflected fields. Log, Damage and ShotBreakdown pass character data to the
 * game's own routines. OfData maps data back to a character through a weak cache, falling back to
 * a scan of the current zone. The static hooks at the end are named event points that other code
 * raises and mods subscribe to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Ouroboros.Common.Aspects;
using TimelapseVertigo.Rules.Combat;

namespace UnderRailWorks
{
    /// <summary>
    /// Stateless apart from the reflected members and the owners cache declared at the bottom, so
    /// every member can be called at any time, and each one checks combat state itself.
    /// </summary>
    public static class Combat
    {
        /// <summary>
        /// Null-safe, so callers can pass the result of a failed lookup straight in and get null
        /// back.
        /// </summary>
        internal static amc Fighter(d4n e) { return e == null ? null : FighterField.GetValue(e) as amc; }
        /// <summary>
        /// The record stores AP as a double, and the public wrappers truncate it to an int, so 5.7
        /// AP reads as 5.
        /// </summary>
        internal static double Ap(d4n e) { return (double)ApField.GetValue(e); }
        internal static void SetAp(d4n e, double v) { ApField.SetValue(e, v); }
        internal static double Mp(d4n e) { return (double)MpField.GetValue(e); }
        internal static void SetMp(d4n e, double v) { MpField.SetValue(e, v); }

        /// <summary>
        /// The as cast yields null both when no service is registered and when it is not a crp, and
        /// every caller treats null as being outside combat.
        /// </summary>
        internal static crp Manager { get { return bpo.GetService<d02>() as crp; } }
        /// <summary>Whether a battle is running.</summary>
        public static bool InCombat { get { var a = Manager; return a != null && a.ahg(); } }

        /// <summary>Remove a fighter from the running battle, ending their turn first if it is
        /// theirs. Returns false outside combat.</summary>
        public static bool Leave(Character c)
        {
            // The same entity-to-aspect chain as Entry and CharacterData; a character without a
            // c5x entity or an amc aspect cannot leave.
            var m = Manager;
            var entity = c == null ? null : c.Entity as c5x;
            var f = entity == null ? null : entity.GetAspect<amc>();
            // ahu(f.aa()) is the lookup Entry uses, so only characters that already hold a record
            // are removed; a Remove method missing from the reflected type also yields false
            // rather than throwing.
            if (m == null || f == null || !m.ahg() || m.ahu(f.aa()) == null || Remove == null) return false;
            // The turn is ended before removal so the battle is never left with a current turn
            // belonging to a fighter it no longer holds.
            if (c.IsTakingTurn) c.EndTurn();
            Remove.Invoke(m, new object[] { f });
            return true;
        }

        /// <summary>Add the character to the battle as a fighter. Returns false when they can't fight.</summary>
        public static bool Join(Character c)
        {
            var m = Manager;
            var entity = c == null ? null : c.Entity as c5x;
            var f = entity == null ? null : entity.GetAspect<amc>();
            if (m == null || f == null || c.IsDead) return false;
            // Returning early keeps ahn from being called twice for someone who already has a
            // record, so calling Join twice is harmless.
            if (IsFighting(c)) return true;
            m.ahn(f, false);
            return true;
        }

        /// <summary>Whether they are in the running fight.</summary>
        public static bool IsFighting(Character c)
        {
            var m = Manager;
            var data = c == null ? null : c.GameData;
            if (m == null || data == null || !m.ahg()) return false;
            // FightersField is the first non-public field of type Dictionary<efk, d4n> on crp, and
            // it is keyed by the same GameData value used here.
            var map = FightersField == null ? null : FightersField.GetValue(m) as Dictionary<efk, d4n>;
            return map != null && map.ContainsKey(data);
        }

        /// <summary>Whose turn it is. Null outside combat.</summary>
        public static Character Current
        {
            // Outside combat Fighter receives null and returns null, so Current is null without a
            // separate check.
            get { var m = Manager; var f = Fighter(m != null && m.ahg() ? m.ahe() : null); return f == null ? null : Character.Of(f.a8()); }
        }
        /// <summary>The fight's round counter.</summary>
        public static int Round { get; internal set; }

        /// <summary>The AP a weapon swap would currently cost them; 0 outside combat.</summary>
        public static int GearSwapCost(Character c)
        {
            var f = c == null || !(c.Entity is c5x) ? null : (c.Entity as c5x).GetAspect<amc>();
            // euf.h is asked only when the character has data and a battle runs; in every other
            // case the cost is 0.
            return f == null || f.aa() == null || !InCombat ? 0 : euf.h(f.aa());
        }

        /// <summary>Their action points this battle.</summary>
        public static int ActionPoints(Character c) { var e = Entry(c); return e == null ? 0 : (int)Ap(e); }
        /// <summary>Set their action points.</summary>
        public static void SetActionPoints(Character c, int ap) { var e = Entry(c); if (e != null) SetAp(e, ap); }
        /// <summary>Their movement points this battle.</summary>
        public static int MovementPoints(Character c) { var e = Entry(c); return e == null ? 0 : (int)Mp(e); }

        /// <summary>
        /// Shared lookup behind the AP and MP accessors; it returns null outside combat and for
        /// anyone without a record, so reads give 0 and writes do nothing.
        /// </summary>
        static d4n Entry(Character c)
        {
            var m = Manager;
            if (m == null || c == null || !m.ahg()) return null;
            var f = c.Entity is c5x ? (c.Entity as c5x).GetAspect<amc>() : null;
            return f == null || f.aa() == null ? null : m.ahu(f.aa());
        }

        /// <summary>A line in the combat log, attributed to `actor` (the player by default).
        /// Falls back to Notify.Log when there is no such character.</summary>
        public static void Log(string text, Color? color = null, Character actor = null)
        {
            // A null actor means the player; if there is no player either, the text goes to
            // Notify.Log.
            actor = actor ?? World.Player;
            var data = actor == null ? null : CharacterData(actor);
            if (data == null)
            {
                Notify.Log(text, color);
                return;
            }
            // Every brace is doubled, which is the escape form in .NET composite format strings,
            // and then only {0} is restored as a placeholder. For example, "Hit {0} for {x}"
            // becomes "Hit {{0}} for {{x}}" and then "Hit {0} for {{x}}".
            var line = (vr)CombatLineCtor.Invoke(new object[] { new ap9(data), null, text.Replace("{", "{{").Replace("}", "}}").Replace("{{0}}", "{0}"), color, null });
            // CharacterData returned non-null data, so the entity here is a c5x carrying an amc
            // aspect.
            bey.a(line, data, (actor.Entity as c5x).GetAspect<amc>());
            a7v.a(line);
        }

        /// <summary>Their character sheet data.</summary>
        static efk CharacterData(Character c)
        {
            // Returns null for characters whose entity is not a c5x or has no amc aspect; Log
            // relies on this to choose its fallback.
            var e = c.Entity as c5x;
            var f = e == null ? null : e.GetAspect<amc>();
            return f == null ? null : f.aa();
        }

        /// <summary>Deal damage to a character without a hit roll; resistances apply when
        /// `resistances` is set. The type is a DamageType name, and unknown names raise
        /// ArgumentException. Returns the damage dealt.</summary>
        public static int Damage(Character target, int amount, string type = "Mechanical", Character source = null, bool resistances = true)
        {
            var data = target == null ? null : target.GameData;
            // A zero or negative amount, a missing target, or a true data.p() all return 0 before
            // the type name is checked, so a bad name throws only when damage would otherwise be
            // dealt.
            if (data == null || amount <= 0 || data.p()) return 0;
            DamageType damageType;
            // Parsing ignores case and a null name becomes Mechanical. IsDefined rejects numeric
            // strings such as "999" that parse but name no member, so they raise ArgumentException
            // like an unknown name.
            if (!Enum.TryParse(type ?? "Mechanical", true, out damageType) || !Enum.IsDefined(typeof(DamageType), damageType))
                throw new ArgumentException("unknown damage type " + type);
            var source_ = source == null ? null : source.GameData;
            // The source is optional; without one, i stays null.
            var pending = new cwt { b = true, q = resistances, f = new List<csk> { new csk(damageType, amount) }, i = source_ == null ? null : new ap9(source_) };
            var arriving = data.a6().a(pending);
            // The result is the sum of a() over the returned list, and a null result or list
            // counts as 0 dealt.
            return arriving == null || arriving.a == null ? 0 : arriving.a.Sum(p => p.a());
        }

        internal static void Float(Character over, string text, Color? color = null, bool big = false)
        {
            Notify.Over(over, text, color, big);
        }

        /// <summary>
        /// Maps a data object back to the character whose amc aspect owns it, trying the cache
        /// first and otherwise scanning every location in the current zone.
        /// </summary>
        internal static Character OfData(efk data)
        {
            if (data == null) return null;
            b0b cached;
            if (owners.TryGetValue(data, out cached))
            {
                var holder = cached as c5x;
                var known = holder == null ? null : holder.GetAspect<amc>();
                // An entry is reused only if the entity's aspect still returns this exact data and
                // holder.ag() is non-null.
                if (known != null && known.aa() == data && holder.ag() != null)
                    return Character.Of(cached);
                // Stale entries are removed before the scan, so the Add below never meets an
                // existing key.
                owners.Remove(data);   // a stale cache entry
            }
            var area = Areas.CurrentZone();
            if (area == null) return null;
            // Linear scan over every location and entity; the first match is cached, so later
            // calls for the same data skip the scan while the entry stays valid.
            foreach (var location in area.j())
                foreach (var entity in location.d())
                {
                    var held = entity as c5x;
                    var fighter = held == null ? null : held.GetAspect<amc>();
                    if (fighter != null && fighter.aa() == data)
                    {
                        owners.Add(data, entity);
                        return Character.Of(entity);
                    }
                }
            return null;
        }

        /// <summary>The queue on screen: who's fighting, in order, whose turn it is,
        /// the round, and each one's action and movement points. Inactive outside combat.</summary>
        public static CombatView View()
        {
            var view = new CombatView();
            var m = Manager;
            // Outside combat the view is returned with Active left unset and no fighters.
            if (m == null || !m.ahg()) return view;
            view.Active = true;
            view.Round = Round;
            var current = m.ahe();
            foreach (var d in Internal.CombatViewHooks.Order(m))
            {
                var f = Fighter(d);
                var who = f == null ? null : Character.Of(f.a8());
                if (who == null) continue;
                // Current is an index into Fighters, taken before the add; fighters with no
                // character are skipped, so the index counts only listed ones and can differ from
                // the position in Order.
                if (d == current) view.Current = view.Fighters.Count;
                view.Fighters.Add(new CombatFighter { Character = who, ActionPoints = (int)Ap(d), MovementPoints = (int)Mp(d) });
            }
            return view;
        }

        /// <summary>The shot the player would take at `target` — hit chance now, and
        /// at point-blank or with a light on — or null when they're unarmed or there is no target.</summary>
        public static Shot ShotBreakdown(Character target)
        {
            var attacker = World.Player;
            return attacker == null ? null : ShotBreakdown(attacker, target);
        }

        /// <summary>The shot `attacker` would take at `target` — hit chance now, and at
        /// point-blank or with a light on — or null when they're unarmed.</summary>
        public static Shot ShotBreakdown(Character attacker, Character target)
        {
            try
            {
                // Targeting oneself, or either side lacking a c5x entity, gives null before any
                // game data is read.
                if (attacker == null || target == null || target.Entity == attacker.Entity
                    || !(target.Entity is c5x) || !(attacker.Entity is c5x))
                    return null;
                var att = attacker.GameData;
                var tgt = target.GameData;
                var me = (attacker.Entity as c5x).GetAspect<amc>();
                var them = (target.Entity as c5x).GetAspect<amc>();
                var weapon = att == null ? null : att.u().u();
                if (weapon == null || tgt == null || me == null || them == null)
                    return null;
                var def = weapon.fu();
                // Melee: the odds don't depend on distance or light.
                if (euf.b(def))
                {
                    // All three chances come from one call, because distance and light are not
                    // inputs here.
                    var melee = euf.a(att, tgt, awq.b(me, them, null), 1, null);
                    return new Shot { Chance = melee.a, IfClose = melee.a, IfLit = melee.a };
                }
                var d = aw1.b(attacker.Entity, target.Entity);
                // When the reflected light method is missing, the target counts as fully lit,
                // light 1, which is the same value IfLit uses.
                var light = LightOf == null ? 1 : Convert.ToDouble(LightOf.Invoke(target.Entity, null));
                var burst = awq.f(me);
                Func<double, double, double> shot = (dist, lit) =>
                    euf.a(att, tgt, Math.Min(dist, def.ad()), lit, att.aq(), weapon.a(), burst, 1, awq.a(me, them, null), null, null).a;
                return new Shot
                {
                    Ranged = true,
                    Distance = d,
                    Light = light,
                    Chance = shot(d, light),
                    IfClose = shot(Math.Min(d, 3), light),
                    IfLit = shot(d, 1),
                };
            }
            catch (Exception e) { Internal.Log.Write("combat: shot breakdown: " + e.Message); return null; }
        }
        /// <summary>
        /// Reflected members are resolved once when the class is first used; GetField with only a
        /// name finds public fields.
        /// </summary>
        static readonly FieldInfo FighterField = typeof(d4n).GetField("b");
        static readonly FieldInfo ApField = typeof(d4n).GetField("c");
        static readonly FieldInfo MpField = typeof(d4n).GetField("d");
        static readonly MethodInfo Remove = typeof(crp).GetMethod("a", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(amc) }, null);
        static readonly FieldInfo FightersField = typeof(crp).GetFields(BindingFlags.Instance | BindingFlags.NonPublic).FirstOrDefault(f => f.FieldType == typeof(Dictionary<efk, d4n>));
        static readonly ConstructorInfo CombatLineCtor = typeof(vr).GetConstructors().First(c => c.GetParameters().Length == 5);
        /// <summary>
        /// Keys are held weakly, so caching data here does not keep it alive after the game drops
        /// it.
        /// </summary>
        static readonly ConditionalWeakTable<efk, b0b> owners = new ConditionalWeakTable<efk, b0b>();

        /// <summary>
        /// Looked up as a public, parameterless instance method named l on c5x; if none exists,
        /// LightOf is null and ShotBreakdown assumes full light.
        /// </summary>
        static readonly MethodInfo LightOf = typeof(c5x).GetMethod("l", BindingFlags.Instance | BindingFlags.Public, null, Type.EmptyTypes, null);

        /// <summary>Fires as a character switches weapons.</summary>
        public static readonly Hook<Action<WeaponSwitch>> WeaponSwitching = new Hook<Action<WeaponSwitch>>("Combat.WeaponSwitching");
        /// <summary>Fires before a character dies.</summary>
        public static readonly Hook<Action<DeathAttempt>> Dying = new Hook<Action<DeathAttempt>>("Combat.Dying");
        /// <summary>Fires before a reload.</summary>
        public static readonly Hook<Action<ReloadAttempt>> Reloading = new Hook<Action<ReloadAttempt>>("Combat.Reloading");
        /// <summary>Fires after a reload.</summary>
        public static readonly Hook<Action<ReloadDone>> Reloaded = new Hook<Action<ReloadDone>>("Combat.Reloaded");
        /// <summary>Fires after a character is killed.</summary>
        public static readonly Hook<Action<Death>> Died = new Hook<Action<Death>>("Combat.Died");
        /// <summary>Fires when a battle begins.</summary>
        public static readonly Hook<Action<CombatStart>> Started = new Hook<Action<CombatStart>>("Combat.Started");
        /// <summary>Fires when a battle ends.</summary>
        public static readonly Hook<Action<CombatEnd>> Ended = new Hook<Action<CombatEnd>>("Combat.Ended");
        /// <summary>Fires as each fighter's turn begins.</summary>
        public static readonly Hook<Action<CombatTurn>> TurnStarted = new Hook<Action<CombatTurn>>("Combat.TurnStarted");
        /// <summary>Fires as a fighter's turn ends.</summary>
        public static readonly Hook<Action<CombatTurn>> TurnEnding = new Hook<Action<CombatTurn>>("Combat.TurnEnding");
        /// <summary>Fires when a round is completed.</summary>
        public static readonly Hook<Action<RoundEnd>> RoundEnded = new Hook<Action<RoundEnd>>("Combat.RoundEnded");
        /// <summary>Fires once AP and MP have been set for a turn, to adjust them.</summary>
        public static readonly Hook<Action<TurnPoints>> ModifyTurnPoints = new Hook<Action<TurnPoints>>("Combat.ModifyTurnPoints");
        /// <summary>Adjusts an attack's hit chance.</summary>
        public static readonly Hook<Action<HitChance>> ModifyHitChance = new Hook<Action<HitChance>>("Combat.ModifyHitChance");
        /// <summary>Adjusts pending incoming damage.</summary>
        public static readonly Hook<Action<IncomingDamage>> ModifyIncomingDamage = new Hook<Action<IncomingDamage>>("Combat.ModifyIncomingDamage");
        /// <summary>Fires after an attack resolves, whether it hits or not.</summary>
        public static readonly Hook<Action<AttackOutcome>> AttackResolved = new Hook<Action<AttackOutcome>>("Combat.AttackResolved");
    }
}
