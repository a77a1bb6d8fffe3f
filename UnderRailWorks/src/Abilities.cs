/*
 * Mods register abilities through Abilities.Add, which builds a ModAbility, gives it a rebindable
 * keybind, appends it to the shared All list and marks the ability bars dirty so they rebuild. A
 * use goes through UseAs. WhyNot checks the user, availability, cooldown, target and range, then
 * whose combat turn it is and whether there are enough action points. Only after those checks pass
 * does the Used hook run with an AbilityUse. Action points are spent and the cooldown starts only
 * if no handler threw, and the cooldown is kept as its starting turn in the owning mod's save
 * data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Input;

namespace UnderRailWorks
{
    /// <summary>
    /// One use of a mod's ability: which ability, who used it and on whom.
    /// </summary>
    public sealed class AbilityUse {
        /// <summary>
        /// Internal, so only this library creates uses; UseAs fills them in.
        /// </summary>
        internal AbilityUse() { }
        /// <summary>The ability being used.</summary>
        public ModAbility Ability { get; internal set; }
        /// <summary>Who's using it.</summary>
        public Character User { get; internal set; }
        /// <summary>Who it's used on (the user, for an ability aimed at themselves).</summary>
        public Character Target { get; internal set; }
    }

    /// <summary>
    /// One registered ability, with its settings, its lazily loaded icon and its Used hook; its
    /// cooldown lives in save data rather than in a field.
    /// </summary>
    public sealed class ModAbility {
        internal WorksMod Owner;
        // The bar slot's image: a file in the mod's folder, loaded when first drawn
        // (and again if the texture was disposed).
        internal string IconFile;
        private Microsoft.Xna.Framework.Graphics.Texture2D icon;
        private Hook<Action<AbilityUse>> used;
        private bool onBar = true;
        internal ModAbility() { }

        public string Mod { get { return Owner.Id; } }
        public string Id { get; internal set; }
        /// <summary>The name on the slot and in the log.</summary>
        public string Name { get; internal set; }
        public string Description { get; internal set; }
        /// <summary>Action points per use (in combat).</summary>
        public int ApCost { get; set; }
        /// <summary>Turns before it can be used again (a world turn; 0 = none).</summary>
        public int Cooldown { get; set; }
        /// <summary>Who it's aimed at.</summary>
        public AbilityTarget Target { get; internal set; }
        /// <summary>Range in tiles, for a character target (0 = anywhere).</summary>
        public int Range { get; set; }
        /// <summary>The key that uses it; the user can rebind it.</summary>
        public Keybind Key { get; internal set; }
        /// <summary>The bar slot's image (null = none). Read by the bar overlay.</summary>
        internal Microsoft.Xna.Framework.Graphics.Texture2D Icon {
            get {
                // Reloads when the cached texture is missing or disposed; with no IconFile the
                // result stays null.
                if (icon == null || icon.IsDisposed) {
                    if (IconFile != null) icon = Assets.Texture(Owner, IconFile);
                }
                return icon;
            }
        }

        /// <summary>
        /// Whether it's available to this character right now (null = always). A throwing Func
        /// is reported and counts as not available.
        /// </summary>
        public Func<Character, bool> Available { get; set; }

        /// <summary>The ability is used. You decide what it DOES — heal, dodge, blink, anything.</summary>
        public Hook<Action<AbilityUse>> Used {
            // Created on first read, so an ability nobody hooks never gets a Hook.
            get { return used ?? (used = new Hook<Action<AbilityUse>>(Owner, "ModAbility.Used (" + Id + ")")); }
        }
        /// <summary>Whether it shows on the ability bar.</summary>
        public bool OnBar {
            get { return onBar; }
            // Marks the bars dirty only on a real change, so setting the same value again causes
            // no rebuild.
            set { if (onBar != value) { onBar = value; Internal.AbilityBars.Dirty = true; } }
        }
        /// <summary>Turns left before it's ready again (0 = ready).</summary>
        public double CooldownLeft {
            get {
                if (Cooldown <= 0) return 0;
                // The save holds the turn the cooldown started, not the turns left; NaN means no
                // start was saved.
                double started = SaveData.Of(Owner).Get<double>(CooldownKey, double.NaN);
                if (double.IsNaN(started)) return 0;
                double left = Cooldown - (GameClock.Turns - started);
                // Example: Cooldown 3, started at turn 10, now 11.5 gives 1.5 left. A start later
                // than now (left above Cooldown) and an expired one both read as ready.
                return left > Cooldown || left <= 0 ? 0 : left;
            }
            // Back-computes a start turn so the getter returns value. With Cooldown 5, value 2 at
            // turn 20 stores 17, and 5 - (20 - 17) = 2. Values above Cooldown are capped at it,
            // and zero or less removes the entry.
            set { if (value <= 0 || Cooldown <= 0) SaveData.Of(Owner).Remove(CooldownKey); else SaveData.Of(Owner).SetOwn(CooldownKey, GameClock.Turns - Cooldown + Math.Min(value, Cooldown)); }
        }
        /// <summary>
        /// One entry per ability id inside the owning mod's save data.
        /// </summary>
        private string CooldownKey { get { return "works_ability_" + Id; } }

        /// <summary>Whether `user` can use it right now (and on `target`, if given).</summary>
        public bool CanUse(Character user, Character target = null) { string _; return CanUse(user, target, out _); }

        /// <summary>Whether it can be used — and why not, if not (log-style text).</summary>
        public bool CanUse(Character user, Character target, out string why) { why = WhyNot(user, target); return why == null; }

        /// <summary>
        /// Checks run in this order and the first failure's text is returned; null means usable.
        /// </summary>
        private string WhyNot(Character user, Character target) {
            if (user == null || user.IsDead) return user == null ? "no user" : Name + ": " + user.Name + " is dead";
            if (!IsAvailable(user)) return Name + " isn't available";
            // Partial turns round up, so 1.5 left reads "ready in 2 turns".
            if (CooldownLeft > 0) return Name + ": ready in " + Math.Ceiling(CooldownLeft) + " turns";
            if (Target == AbilityTarget.Character) {
                if (target == null || target.IsDead) return Name + ": point at a target";
                if (Range > 0) {
                    Microsoft.Xna.Framework.Vector3 a = user.Position, b = target.Position;
                    // Distance is the larger of the X and Y gaps, with Z ignored. A user at (0,0)
                    // and a target at (3,5) are 5 tiles apart, so range 4 fails.
                    if (Math.Max(Math.Abs(a.X - b.X), Math.Abs(a.Y - b.Y)) > Range) return Name + ": out of range";
                }
            }
            if (Combat.InCombat) {
                Character cur = Combat.Current;
                // The turn is matched by Entity, not by the Character object.
                if (cur == null || cur.Entity != user.Entity) return user.IsPlayer ? "not your turn" : Name + ": not " + user.Name + "'s turn";
                if (Combat.ActionPoints(user) < ApCost) return Name + ": not enough action points";
            }
            return null;
        }

        /// <summary>
        /// Uses the ability as `user` (works in and out of combat): runs the hook, then spends the
        /// action points (in combat) and starts the cooldown. Returns why it couldn't, or null if it was used.
        /// </summary>
        public string UseAs(Character user, Character target = null) {
            string why = WhyNot(user, target);
            if (why != null) return why;
            // Combat state is read before the hook runs, so the action point charge follows the
            // state the checks saw.
            bool combat = Combat.InCombat;
            // A throwing hook is this ability's failure: no action points are spent and no
            // cooldown starts.
            bool failed = false;
            // Read from the field rather than Used, so no hook is created when none was added.
            Hook<Action<AbilityUse>> h = used;
            if (h != null && h.Any) {
                // Self-targeted abilities get the user as Target, whatever target was passed.
                AbilityUse use = new AbilityUse { Ability = this, User = user, Target = Target == AbilityTarget.Character ? target : user };
                // Each handler is wrapped so that a throw sets failed before it is rethrown to
                // Run.
                h.Run(u => { try { u(use); } catch { failed = true; throw; } });
            }
            if (failed) return Name + " failed";
            // Points are floored at zero: 2 left with cost 3 leaves 0.
            if (combat && ApCost > 0) Combat.SetActionPoints(user, Math.Max(0, Combat.ActionPoints(user) - ApCost));
            // The current turn becomes the start that CooldownLeft counts from.
            if (Cooldown > 0) SaveData.Of(Owner).SetOwn(CooldownKey, GameClock.Turns);
            return null;
        }

        /// <summary>Uses the ability as you.</summary>
        public string Use(Character target = null) { Character p = World.Player; return p == null ? "no player" : UseAs(p, target); }

        internal bool IsAvailable(Character p) {
            // Errors are reported under the mod's id and this ability's id.
            try { return Available == null || Available(p); }
            catch (Exception e) { Internal.ModErrors.Report(Mod, "ability " + Id, e, true); return false; }
        }
    }

    /// <summary>The abilities mods add: Add, Of.</summary>
    public static class Abilities {
        /// <summary>
        /// Adds an ability to the bar. `key` is its default key, registered as a keybind
        /// the user can rebind (Keys.None = unbound).
        /// </summary>
        public static ModAbility Add(WorksMod mod, string id, string name, string description, string icon,
                                     int apCost = 0, int cooldown = 0, AbilityTarget target = AbilityTarget.Self,
                                     Keys key = Keys.None) {
            // The id is checked before the keybind is registered or the ability is listed.
            Internal.ModIds.CheckContentId("ability", id);
            ModAbility a = new ModAbility { Owner = mod, Id = id, Name = name, Description = description,
                                            ApCost = apCost, Cooldown = cooldown, Target = target, IconFile = icon,
                                            Key = Keybinds.Add(mod, "ability." + id, name, key) };
            All.Add(a);
            // Marks the bars dirty so they rebuild with the new ability.
            Internal.AbilityBars.Dirty = true;
            return a;
        }
        /// <summary>Your abilities.</summary>
        public static IList<ModAbility> Of(WorksMod mod) { return All.Where(a => ReferenceEquals(a.Owner, mod)).ToList(); }
        /// <summary>
        /// Every added ability from all mods, in the order Add was called.
        /// </summary>
        internal static readonly List<ModAbility> All = new List<ModAbility>();
    }
}
