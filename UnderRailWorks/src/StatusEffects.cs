/*
 * Wraps the game's els status effects for mods and applies new effects by code. StatusEffect reads
 * an els and edits it, measuring time in turns of 5000 milliseconds. StatusEffects looks a code up
 * first among mod-declared effects in ModStatusStore, then in a registry built once by
 * instantiating every concrete els type in the game's assembly. It maps the game's ea4 result to
 * ApplyResult.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnderRailWorks
{
        /// <summary>A status effect on a character: poisoned, on fire, speeding up.</summary>
        public sealed class StatusEffect
        {
                internal readonly els Game;
                private readonly br5 owner;

                /// <summary>
                /// owner is the br5 the effect sits on. Edits go through it, and TurnsLeft checks
                /// that it still holds the effect.
                /// </summary>
                internal StatusEffect(els e, br5 owner) { Game = e; this.owner = owner; }

                /// <summary>The effect's code, which is what it is kept under.</summary>
                public string Code { get { return Game.l(); } }

                /// <summary>Its name, with a fallback for effects that have none.</summary>
                public string Name { get { return Game.ah() ?? Game.y8(); } }

                /// <summary>How intense it is.</summary>
                public int Stacks { get { return Game.t(); } set { UnderRailWorks.StatusEdit.SetStacks(Game, owner, value); } }

                /// <summary>The most intense it can get.</summary>
                public int MaxStacks { get { return Game.y(); } }

                /// <summary>Turns left before it runs out. Zero for one that lasts forever.</summary>
                public double TurnsLeft
                {
                        // A q() of zero reads as 0 turns; otherwise ae() is divided by 5000, so
                        // 12500 gives 2.5.
                        get { return Game.q() == 0 ? 0 : Game.ae() / 5000.0; }
                        // Ignored for permanent effects or once owner.d() no longer contains the
                        // effect. Negative values become 0, and 2 turns is written through b as
                        // 10000.
                        set { if (Game.q() != 0 && owner.d().Contains(Game)) Game.b(Math.Max(0, value) * 5000.0); }
                }

                /// <summary>Whether it has no duration of its own.</summary>
                public bool Permanent { get { return Game.q() == 0; } }

                /// <summary>Takes it off now.</summary>
                public void Remove() { UnderRailWorks.StatusEdit.Remove(Game, owner); }
                /// <summary>
                /// A two-stack effect with 2.5 turns left prints its name, then x2, then (3),
                /// because turns round up. A permanent one-stack effect prints the name alone.
                /// </summary>
                public override string ToString() { return Name + (Stacks > 1 ? " x" + Stacks : "") + (Permanent ? "" : " (" + Math.Ceiling(TurnsLeft) + ")"); }
        }

        /// <summary>Reads, changes and applies status effects.</summary>
        public static class StatusEffects
        {
                /// <summary>Raised before a status effect is added to a character. Cancelling it refuses.</summary>
                public static readonly Hook<Action<StatusApply>> Applying = new Hook<Action<StatusApply>>("StatusEffects.Applying");

                /// <summary>Raised after a status effect has been accepted.</summary>
                public static readonly Hook<Action<StatusChange>> Applied = new Hook<Action<StatusChange>>("StatusEffects.Applied");

                /// <summary>Raised when a status effect goes off for any reason.</summary>
                public static readonly Hook<Action<StatusChange>> Removed = new Hook<Action<StatusChange>>("StatusEffects.Removed");

                /// <summary>Raised as a status effect's time passes.</summary>
                public static readonly Hook<Action<StatusTick>> Ticked = new Hook<Action<StatusTick>>("StatusEffects.Ticked");

                /// <summary>Declares a mod's own status effect.</summary>
                public static ModStatus Add(WorksMod mod, string id, string name, string description, string icon, params StatBonus[] bonuses)
                {
                        UnderRailWorks.Internal.ModIds.CheckContentId("status", id);
                        UnderRailWorks.Internal.ModScope.Leaves(mod.Id, "status effects");
                        // A null bonuses array becomes an empty one, so Bonuses is never null.
                        var status = new ModStatus { Owner = mod, Mod = mod.Id, Id = id, Name = name, Description = description, Icon = icon, Bonuses = bonuses ?? new StatBonus[0] };
                        // Stored under its Code, so a second declaration with the same code
                        // replaces the first.
                        UnderRailWorks.Internal.ModStatusStore.Types[status.Code] = status;
                        UnderRailWorks.Internal.ModStatusStore.Use();
                        return status;
                }

                /// <summary>Every status effect's code, in the game's own set and those the mod has added.</summary>
                public static System.Collections.Generic.IList<string> Codes
                {
                        // Game codes come first, sorted with the default culture-aware string
                        // comparer, then mod codes in ordinal order. A new list is built on each
                        // read.
                        get { return Registry.Keys.OrderBy(c => c).Concat(UnderRailWorks.Internal.ModStatusStore.Types.Keys.OrderBy(c => c, StringComparer.Ordinal)).ToList(); }
                }

                /// <summary>Whether a code is one this game or the mod knows.</summary>
                public static bool Exists(string code) { return code != null && (Registry.ContainsKey(code) || UnderRailWorks.Internal.ModStatusStore.Types.ContainsKey(code)); }

                /// <summary>
                /// Gives a character a status effect, and says what came of it.
                /// A turn is 5000 milliseconds.
                /// </summary>
                /// <param name="c">The character.</param>
                /// <param name="code">The effect's code.</param>
                /// <param name="turns">For how long. Zero for however long its own setting says.</param>
                /// <param name="refresh">Starts it again when it is already there, instead of leaving it as it was.</param>
                public static ApplyResult Apply(Character c, string code, double turns = 0, bool refresh = false)
                {
                        // Passes stacks 0, which the game branch leaves alone and the mod branch
                        // raises to 1.
                        return Apply(c, code, turns, 0, refresh);
                }

                /// <inheritdoc />
                public static ApplyResult Apply(Character c, string code, double turns, int stacks, bool refresh = false)
                {
                        if (c == null || !c.HasStats) return ApplyResult.NotACharacter;
                        if (code == null) return ApplyResult.UnknownCode;
                        // Mod effects are checked before the game's, so a mod code equal to a game
                        // code takes its place.
                        if (UnderRailWorks.Internal.ModStatusStore.Types.TryGetValue(code, out var mine))
                        {
                                // Turns become milliseconds, with negatives clamped to 0, and
                                // stacks are at least 1; 1.5 turns and 0 stacks pass 7500 and 1.
                                return Result(UnderRailWorks.Internal.ModStatusStore.Apply(mine, c, Math.Max(0, turns) * 5000.0, Math.Max(1, stacks), refresh));
                        }
                        if (!Registry.TryGetValue(code, out var ctor)) return ApplyResult.UnknownCode;
                        // A constructor taking an int receives the duration in milliseconds, for
                        // example 7500 for 1.5 turns.
                        var e = (els)ctor.Invoke(ctor.GetParameters().Length == 0 ? new object[0] : new object[] { (int)(turns * 5000) });
                        // The duration is also set through its setter when turns is positive, so
                        // types whose constructor takes no int still get the requested length.
                        if (turns > 0) SetDuration(e, (int)(turns * 5000));
                        if (stacks > 0) e.c(stacks);
                        // a receives the refresh flag and two false flags, and Result maps its
                        // ea4? return value.
                        return Result(c.Effects.a(e, refresh, false, false));
                }

                internal static ApplyResult Result(ea4? r)
                {
                        // Null maps to NotACharacter, bmj to Added, bml to Strengthened, bmk to
                        // Refreshed, and any other value to AlreadyThere.
                        return r == null ? ApplyResult.NotACharacter : r == ea4.bmj ? ApplyResult.Added : r == ea4.bml ? ApplyResult.Strengthened : r == ea4.bmk ? ApplyResult.Refreshed : ApplyResult.AlreadyThere;
                }

                /// <summary>Sets how long an effect lasts, through its Duration setter when it has one.</summary>
                private static void SetDuration(els e, int ms)
                {
                        // GetSetMethod(true) also finds a non-public setter; with none, the
                        // duration stays as constructed.
                        var m = DurationProperty.GetSetMethod(true);
                        if (m != null) m.Invoke(e, new object[] { ms });
                }

                private static readonly PropertyInfo DurationProperty = typeof(els).GetProperty("Duration");

                /// <summary>The constructor of each status effect in the game, by its code. Built once.</summary>
                private static Dictionary<string, ConstructorInfo> registry;

                private static Dictionary<string, ConstructorInfo> Registry
                {
                        get
                        {
                                // Built on the first read and reused afterwards. Keys ignore case,
                                // so codes that differ only in case share one entry.
                                if (registry != null) return registry;
                                var r = new Dictionary<string, ConstructorInfo>(StringComparer.OrdinalIgnoreCase);
                                foreach (var t in typeof(els).Assembly.GetTypes().Where(t => typeof(els).IsAssignableFrom(t) && !t.IsAbstract))
                                {
                                        // A parameterless constructor is preferred, then one
                                        // taking an int; types with neither are skipped.
                                        var c = t.GetConstructor(Type.EmptyTypes) ?? t.GetConstructor(new[] { typeof(int) });
                                        if (c == null) continue;
                                        try
                                        {
                                                // Each type is instantiated once, with 5000 for the
                                                // int form, only to read its code from l(). A type
                                                // whose constructor throws is skipped by the empty
                                                // catch.
                                                var e = (els)c.Invoke(c.GetParameters().Length == 0 ? new object[0] : new object[] { 5000 });
                                                // Empty codes are dropped, and the first type found
                                                // for a code keeps it.
                                                if (!string.IsNullOrEmpty(e.l()) && !r.ContainsKey(e.l())) r[e.l()] = c;
                                        }
                                        catch { }
                                }
                                Internal.Log.Write("effects: " + r.Count + " status effect codes");
                                return registry = r;
                        }
                }
        }
}
