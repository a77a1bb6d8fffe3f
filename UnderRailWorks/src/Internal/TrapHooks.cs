/*
 * Hooks three engine methods through Harmony to feed the Traps events. A postfix on qw.a(efk)
 * passes the computed score through ModifyDetection. A prefix and a finalizer bracket ds.fr for a
 * disarm attempt, and a prefix and a postfix around amc.a(List<ak1>) find ed2 aspects that the
 * scan adds to a spotted set. Fields of ed2 are reached through cached FieldInfo objects. The
 * disarm pair shares a State passed through Harmony's __state, so the finalizer can undo what the
 * prefix changed. Every hook returns at once when its event has no subscribers, and errors are
 * logged as warnings instead of thrown into the engine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using TimelapseVertigo.Rules.Characters;
using UnderRailWorks;

namespace UnderRailWorks.Internal {
    internal static class TrapHooks {
        /// <summary>
        /// Unboxes public field d of the given ed2; both the disarm prefix and the Trap wrapper
        /// read through this.
        /// </summary>
        internal static int Get(ed2 t) {
            return (int)DisarmDifficulty.GetValue(t);
        }
        internal static int Detect(ed2 t) {
            return (int)DetectField.GetValue(t);
        }
        /// <summary>
        /// Returns the set object held in field a itself, so Trap.Reveal can add to it in place.
        /// </summary>
        internal static HashSet<Guid> Spotted(ed2 t) {
            return (HashSet<Guid>)SpottedBy.GetValue(t);
        }
        /// <summary>
        /// Private, so only the disarm prefix and finalizer write field d, always as a pair:
        /// override first, restore later.
        /// </summary>
        private static void Set(ed2 t, int v) {
            DisarmDifficulty.SetValue(t, v);
        }
        private static readonly FieldInfo DisarmDifficulty = typeof(ed2).GetField("d",
            BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// DeclaredOnly limits the lookup to fields declared on ed2 itself, so a same-named field
        /// on a base type is not matched.
        /// </summary>
        private static readonly FieldInfo SpottedBy = typeof(ed2).GetField("a",
            BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
        private static readonly FieldInfo DetectField = typeof(ed2).GetField("c",
            BindingFlags.Public | BindingFlags.Instance);
        /// <summary>
        /// Picks the public static overload of qw.a taking a single efk; Scored is attached to it
        /// as a postfix.
        /// </summary>
        private static readonly MethodInfo ScoreMethod = typeof(qw).GetMethod("a",
            BindingFlags.Public | BindingFlags.Static,
            null, new[] { typeof(efk) }, null);

        /// <summary>
        /// Carries data from Disarming to Disarmed: the ed2 whose field d may be overridden, the
        /// value d held before any handler ran, and the event object the handlers saw.
        /// </summary>
        private sealed class State {
            public ed2 Trap;
            public int Difficulty;
            public TrapDisarm Attempt;
        }

        internal static void Install(Harmony harmony) {
            // Looks up one of this class's private static methods by name, so each string passed
            // to mk must match a method declared below.
            Func<string, HarmonyMethod> mk = n => new HarmonyMethod(typeof(TrapHooks).GetMethod(n,
                BindingFlags.NonPublic | BindingFlags.Static));
            harmony.Patch(ScoreMethod, postfix: mk("Scored"));
            MethodInfo disarm = typeof(ds).GetMethod("fr",
                BindingFlags.Public | BindingFlags.Instance,
                null, new[] { typeof(TimeSpan), typeof(TimeSpan) }, null);
            // A finalizer and not a postfix, so the restore in Disarmed still runs when fr throws.
            harmony.Patch(disarm, prefix: mk("Disarming"), postfix: null, finalizer: mk("Disarmed"));
            MethodInfo scan = typeof(amc).GetMethod("a",
                BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(List<ak1>) }, null);
            harmony.Patch(scan, prefix: mk("Scanning"), postfix: mk("Scanned"));
        }

        /// <summary>
        /// Runs before ds.fr. It walks from the ds to the c5x values returned by h() and q(), takes
        /// the ed2 under b4h and the acting entity's amc aspect, and lets the original run
        /// unchanged when either is missing. Returning false skips fr and hands the engine dc4.h
        /// instead.
        /// </summary>
        private static bool Disarming(ds __instance, ref dc4 __result, ref State __state) {
            __state = null;
            // With no listener on either disarm event the engine path runs with no reflection work
            // at all.
            if (!Traps.Disarming.Any && !Traps.DisarmAttempted.Any) {
                return true;
            }
            try {
                ad5 ad = __instance.vg();
                c5x goalEntity = ad == null ? null : ad.h() as c5x;
                c5x characterEntity = ad == null ? null : ad.q();
                ed2 trap = goalEntity == null ? null : goalEntity.GetAspect<b4h>() as ed2;
                amc stealth = characterEntity == null ? null : characterEntity.GetAspect<amc>();
                if (trap == null || stealth == null) {
                    return true;
                }
                efk data = stealth.aa();
                int base_ = Get(trap);
                var attempt = new TrapDisarm {
                    Character = Character.Of(characterEntity),
                    Trap = new Trap { Entity = goalEntity, Aspect = trap },
                    Position = Character.Of(goalEntity).Position,
                    Skill = data.bn().Get<c0b>().g(),
                    Difficulty = base_,
                    OwnTrap = ReferenceEquals(trap.a(), stealth)
                };
                // Saved before handlers run, so if a handler throws, the finalizer still holds the
                // original value and still reports the attempt.
                __state = new State { Trap = trap, Difficulty = base_, Attempt = attempt };
                if (Traps.Disarming.Any) {
                    Traps.Disarming.Run(h => h(attempt));
                }
                if (attempt.Cancelled) {
                    // Cleared because Harmony still runs the finalizer when a prefix skips the
                    // original; a null state makes Disarmed return without restoring or reporting
                    // an attempt that never ran.
                    __state = null;
                    __result = dc4.h;
                    return false;
                }
                // whatever a handler leaves in Difficulty is the number the engine rolls on
                if (attempt.Difficulty != base_) {
                    Set(trap, attempt.Difficulty);
                }
            } catch (Exception e) {
                // After a failure the original still runs, with field d as it stands at that
                // point.
                Log.Warn("traps: " + e.Message);
            }
            return true;
        }

        // the roll has already been made when this runs: the field goes back first, since it only had to hold a number
        private static Exception Disarmed(State __state, Exception __exception) {
            // Null when the prefix bailed out or cancelled; any exception is passed on untouched.
            if (__state == null) {
                return __exception;
            }
            TrapDisarm a = __state.Attempt;
            try {
                Set(__state.Trap, __state.Difficulty);

                // Reported only when fr completed. The outcome is worked out here from the
                // recorded skill and difficulty, not read from the engine's result.
                if (__exception == null && Traps.DisarmAttempted.Any) {
                    bool armed = __state.Trap?.e()?.d() != null;
                    // Example with Difficulty 40 and e().d() non-null: Skill 65 gives Improvised
                    // (65 >= 60), 45 gives Success, 30 gives Failure and 25 gives CriticalFailure
                    // (25 <= 25). OwnTrap goes straight to Improvised or Success.
                    DisarmOutcome outcome =
                        armed && (a.OwnTrap || a.Skill >= a.Difficulty + 20) ? DisarmOutcome.Improvised :
                        a.OwnTrap || a.Skill >= a.Difficulty ? DisarmOutcome.Success :
                        a.Skill <= a.Difficulty - 15 ? DisarmOutcome.CriticalFailure : DisarmOutcome.Failure;
                    var result = new TrapDisarmResult {
                        Character = a.Character, Trap = a.Trap, Position = a.Position,
                        Skill = a.Skill, Difficulty = a.Difficulty, Outcome = outcome
                    };
                    Traps.DisarmAttempted.Run(h => h(result));
                }
            } catch (Exception e) {
                Log.Warn("traps: " + e.Message);
            }
            // Returning the same exception leaves it to propagate as if no finalizer were
            // attached.
            return __exception;
        }

        /// <summary>
        /// Before the scan runs, records every ed2 in the listed zones whose field a does not yet
        /// contain this scanner's qe() value. __0 is the patched method's first argument.
        /// </summary>
        private static void Scanning(amc __instance, List<ak1> __0, ref List<KeyValuePair<c5x, ed2>> __state) {
            __state = null;
            if (!Traps.Spotted.Any || __0 == null) {
                return;
            }
            try {
                Guid who = ((cae)__instance.a8()).qe();
                foreach (ak1 zone in __0) {
                    foreach (b0b raw in zone.g()) {
                        c5x entity = raw as c5x;
                        ed2 trap = entity == null ? null : entity.GetAspect<b4h>() as ed2;
                        // first sight only - a trap this scanner has already spotted must not fire a second time
                        if (trap == null || ((HashSet<Guid>)SpottedBy.GetValue(trap)).Contains(who)) {
                            continue;
                        }
                        (__state ?? (__state = new List<KeyValuePair<c5x, ed2>>()))
                            .Add(new KeyValuePair<c5x, ed2>(entity, trap));
                    }
                }
            } catch (Exception e) {
                Log.Warn("traps: " + e.Message);
            }
        }

        /// <summary>
        /// Any recorded ed2 whose set now contains the scanner gained it during the scan, so
        /// Spotted fires for exactly those; ones still without it are skipped.
        /// </summary>
        private static void Scanned(amc __instance, List<KeyValuePair<c5x, ed2>> __state) {
            if (__state == null) {
                return;
            }
            try {
                Guid who = ((cae)__instance.a8()).qe();
                Character scanner = null;
                foreach (KeyValuePair<c5x, ed2> pair in __state) {
                    if (!((HashSet<Guid>)SpottedBy.GetValue(pair.Value)).Contains(who)) {
                        continue;
                    }
                    // Built once, on the first hit, and shared by every event raised for this
                    // scan.
                    if (scanner == null) {
                        scanner = Character.Of(__instance.a8());
                    }
                    var spotted = new TrapSpotted {
                        Character = scanner,
                        Position = Character.Of(pair.Key).Position,
                        DetectDifficulty = (int)DetectField.GetValue(pair.Value),
                        DisarmDifficulty = Get(pair.Value),
                        Trap = new Trap { Entity = pair.Key, Aspect = pair.Value }
                    };
                    Traps.Spotted.Run(h => h(spotted));
                }
            } catch (Exception e) {
                Log.Warn("traps: " + e.Message);
            }
        }

        /// <summary>
        /// Handlers see the engine's computed value and may change Score; an efk for which
        /// Combat.OfData gives no Character leaves the result untouched.
        /// </summary>
        private static void Scored(efk __0, ref int __result) {
            if (!Traps.ModifyDetection.Any) {
                return;
            }
            try {
                Character c = Combat.OfData(__0);
                if (c == null) {
                    return;
                }
                var score = new TrapScore { Character = c, Score = __result };
                Traps.ModifyDetection.Run(h => h(score));
                // Clamped at zero: a handler lowering a score of 10 by 15 leaves 0, not -5.
                __result = Math.Max(0, score.Score);
            } catch (Exception e) {
                Log.Warn("traps: " + e.Message);
            }
        }
    }
}
