/*
 * Patches the game's combat code through Harmony so mods hear about turn starts, turn ends and
 * round ends, and can change turn points, hit chances and incoming damage. Install attaches each
 * static method below, by name, as a prefix, postfix or finalizer, and nothing fires until it has
 * run. Attack builders record the weapon behind each attack in weaponOf, and the damage pass reads
 * it back for both the incoming-damage and the outcome events. Incoming raises the depth counter
 * and the DamageDone finalizer lowers it, so nested damage passes stay balanced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Ouroboros.Common.Aspects;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// Every member here is reached only through the Harmony patches set up in Install.
    /// </summary>
    internal static class CombatHooks
    {
        // True while TurnStarted subscribers run.
        [ThreadStatic] internal static bool StartingTurn;

        // An entry whose turn is ended as soon as the game has finished starting it.
        [ThreadStatic] internal static d4n EndAfterStart;

        // How deep the damage passes are nested: past MaxDepth no events fire.
        [ThreadStatic] private static int depth;

        /// <summary>
        /// Incoming counts its own call before checking, so the outermost pass has depth 1 and a
        /// fourth nested pass (depth 4) raises neither the incoming nor the resolved event.
        /// </summary>
        private const int MaxDepth = 3;
        /// <summary>
        /// Either field name is accepted; if neither exists the field stays null and TurnEnd skips
        /// this check.
        /// </summary>
        private static readonly FieldInfo Ending = typeof(crp).GetField("i", BindingFlags.NonPublic | BindingFlags.Instance)
                                               ?? typeof(crp).GetField("m_i", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// GetField with no flags finds only public instance or static fields; these two are read
        /// from an attack's i member.
        /// </summary>
        private static readonly FieldInfo AttackerNameField = typeof(ap9).GetField("a");
        private static readonly FieldInfo AttackerUidField = typeof(ap9).GetField("d");

        // The weapon an attack was built from, kept so the attack's events can
        // name it once it resolves.
        private static readonly ConditionalWeakTable<cwt, cd1> weaponOf = new ConditionalWeakTable<cwt, cd1>();

        internal static void Install(Harmony harmony)
        {
            // The patch methods are private static, so the lookup must include NonPublic.
            Func<string, HarmonyMethod> A = n => new HarmonyMethod(typeof(CombatHooks).GetMethod(n, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static));

            // Type.EmptyTypes picks the overload of f that takes no parameters.
            harmony.Patch(typeof(crp).GetMethod("f", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null), null, A("TurnStart"));
            // Both d and g get the same postfix; whichever runs first clears EndAfterStart, so a
            // later run finds null and does nothing.
            harmony.Patch(typeof(crp).GetMethod("d", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null), null, A("TurnStartDone"));
            harmony.Patch(typeof(crp).GetMethod("g", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null), null, A("TurnStartDone"));
            // A void prefix, so the original always runs; Harmony passes its arguments by position
            // as __0, __1 and __5.
            harmony.Patch(typeof(crp).GetMethod("ahq", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static), A("TurnEnd"));

            // Every builder that makes an attack from a weapon.
            foreach (var builder in typeof(euf).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                                               .Where(x => x.ReturnType == typeof(cwt) &&
                                                           x.GetParameters().Any(p => p.ParameterType == typeof(cd1)) &&
                                                           x.GetParameters()[0].ParameterType == typeof(efk)))
            {
                // Matches only builders that return cwt, take a cd1 somewhere, and take an efk
                // first.
                harmony.Patch(builder, null, A("Built"));
            }
            harmony.Patch(typeof(crp).GetMethod("c", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null), null, A("RoundEnd"));
            // The prefix and postfix share __state, so CombatStart learns what ahg() returned
            // before ahn ran.
            harmony.Patch(typeof(crp).GetMethod("ahn", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static), A("CombatStarting"), A("CombatStart"));

            harmony.Patch(typeof(d4n).GetMethod("a", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, Type.EmptyTypes, null), null, A("Refill"));
            // Every overload named a that returns bg3; the list is kept so the log line can count
            // them.
            List<MethodInfo> chances = typeof(euf).GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                                                  .Where(x => x.Name == "a" && x.ReturnType == typeof(bg3))
                                                  .ToList();
            foreach (var chance in chances)
            {
                harmony.Patch(chance, null, A("Chance"));
            }
            // The finalizer runs even when the original throws, so the depth raised by Incoming is
            // always lowered.
            harmony.Patch(typeof(nw).GetMethod("a", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null, new[] { typeof(cwt) }, null), A("Incoming"), A("Resolved"), null, A("DamageDone"));

            Log.Write("combat: hooks in place (" + chances.Count + " hit chance builders)");
        }

        // A subscriber that throws must not unwind the game's combat passes with it.
        private static void Run(string what, Action a)
        {
            // The exception is not rethrown; only its message is logged.
            try { a(); }
            catch (Exception e) { Log.Warn("combat: " + what + ": " + e.Message); }
        }

        private static void CombatStarting(crp __instance, out bool __state)
        {
            // If ahg() throws, __state stays false and the round is reset as for a new fight.
            __state = false;
            try { __state = __instance.ahg(); } catch { }
        }

        private static void CombatStart(bool __state)
        {
            // The round number carries across fights otherwise, and a second
            // fight's first round would announce the one after it.
            if (!__state) Combat.Round = 1;
        }

        private static void TurnStart(crp __instance)
        {
            // Run already catches subscriber exceptions; this outer catch reports anything else
            // that escapes.
            try
            {
                Run("turn start", () =>
                {
                    // No subscribers means no CombatTurn is built at all.
                    if (!Combat.TurnStarted.Any) return;

                    Character character = Combat.Current;
                    if (character == null) return;

                    StartingTurn = true;
                    // The finally clears StartingTurn even when a subscriber throws, so it never
                    // stays set after the event.
                    try
                    {
                        // One CombatTurn is shared by every subscriber, in turn.
                        var t = new CombatTurn { Character = character };
                        Combat.TurnStarted.Run(h => h(t));
                    }
                    finally { StartingTurn = false; }
                });
            }
            catch (Exception e) { PatchGuard.Failed("Combat.TurnStart", e); }
        }

        // Ends the turn that was asked to end while it was still starting, once
        // the game has started it and the entry still holds it.
        private static void TurnStartDone(crp __instance)
        {
            d4n entry = EndAfterStart;
            // Cleared before any check, so a request never carries over to a later turn start.
            EndAfterStart = null;
            if (entry == null) return;

            try
            {
                // The turn is ended only when ahg() is true and ahe() is still that same entry.
                if (__instance.ahg() && ReferenceEquals(__instance.ahe(), entry)) entry.f();
            }
            catch (Exception e) { Log.Warn("combat: ending a turn after its start: " + e.Message); }
        }

        private static void TurnEnd(crp __instance, d4n __0, bool __1, bool __5)
        {
            try
            {
                // Nothing is announced for an entry that does not hold the turn,
                // or while the combat itself is ending.
                if (__0 == null || (__5 && !ReferenceEquals(__0, __instance.ahe()))) return;
                if ((Ending != null && (bool)Ending.GetValue(__instance))) return;
                // Only when __1 is true, the entry has a fighter and someone listens.
                if (__1 && Combat.Fighter(__0) != null && Combat.TurnEnding.Any)
                {
                    Run("turn end", () =>
                    {
                        var t = new CombatTurn { Character = Character.Of(Combat.Fighter(__0).a8()) };
                        Combat.TurnEnding.Run(h => h(t));
                    });
                }
            }
            catch (Exception e) { PatchGuard.Failed("Combat.TurnEnd", e); }
        }

        // The round that just ended is announced, and the counter moves on.
        private static void RoundEnd()
        {
            Run("round end", () =>
            {
                // Post-increment: with Round at 2 the event reports 2 and the counter becomes 3.
                // It advances even with no subscribers, so the numbering stays right.
                int numbered = Combat.Round++;

                if (Combat.RoundEnded.Any)
                {
                    RoundEnd e = new RoundEnd { Round = numbered };
                    Combat.RoundEnded.Run(h => h(e));
                }
            });
        }

        // Runs after the game has set an entry's turn points.
        private static void Refill(d4n __instance)
        {
            try
            {
                if (!Combat.ModifyTurnPoints.Any) return;
                if (Combat.Fighter(__instance) == null) return;

                Run("turn points", () =>
                {
                    // The values are compared after the cast, so only a change to what subscribers
                    // saw is written back.
                    int ap = (int)Combat.Ap(__instance);
                    int mp = (int)Combat.Mp(__instance);

                    TurnPoints t = new TurnPoints
                    {
                        Character = Character.Of(Combat.Fighter(__instance).a8()),
                        ActionPoints = ap,
                        MovementPoints = mp
                    };

                    Combat.ModifyTurnPoints.Run(h => h(t));

                    // Negative results are clamped, e.g. ActionPoints set to -3 is stored as 0.
                    if (t.ActionPoints != ap) Combat.SetAp(__instance, Math.Max(0, t.ActionPoints));
                    if (t.MovementPoints != mp) Combat.SetMp(__instance, Math.Max(0, t.MovementPoints));
                });
            }
            catch (Exception e) { PatchGuard.Failed("Combat.Refill", e); }
        }

        // Fires after each builder has worked out its chance; whatever the
        // subscribers leave is kept between zero and one.
        private static void Chance(MethodBase __originalMethod, efk __0, efk __1, bg3 __result)
        {
            try
            {
                // A null result leaves nothing to change.
                if (!Combat.ModifyHitChance.Any || __result == null) return;

                Run("hit chance", () =>
                {
                    ParameterInfo[] parameters = __originalMethod.GetParameters();
                    // Chosen by parameter count alone: 5 gives Move, 11 gives Cast, any other
                    // count gives Attack.
                    AttackKind kind = parameters.Length == 5  ? AttackKind.Move
                                    : parameters.Length == 11 ? AttackKind.Cast
                                    :                           AttackKind.Attack;

                    HitChance h = new HitChance
                    {
                        Attacker = Combat.OfData(__0),
                        Target = Combat.OfData(__1),
                        Kind = kind,
                        Chance = __result.a
                    };

                    Combat.ModifyHitChance.Run(x => x(h));
                    // Clamped to [0, 1], e.g. 1.3 becomes 1 and -0.2 becomes 0.
                    __result.a = Math.Max(0, Math.Min(1, h.Chance));
                });
            }
            catch (Exception e) { PatchGuard.Failed("Combat.Chance", e); }
        }

        private static string AttackerName(cwt a)
        {
            // Null when the attack has no i or the field value is not a string.
            return a.i == null ? null : AttackerNameField.GetValue(a.i) as string;
        }

        private static bool ByPlayer(cwt a)
        {
            cnk game = bpo.GetService<cnk>();
            au2 player = game != null && game.aqu() != null ? game.aqu().v() : null;
            // False when the service, aqu() or the attack's i is missing; otherwise the attack's
            // uid is compared with the player's be().
            return a.i != null && player != null && (Guid)AttackerUidField.GetValue(a.i) == player.be();
        }

        // The world character whose uid the attack carries, if any.
        private static Character Attacker(cwt a)
        {
            if (a.i == null) return null;
            Guid uid = (Guid)AttackerUidField.GetValue(a.i);
            // Guid.Empty means no attacker; otherwise the first world character whose
            // GameData.be() equals the uid.
            return uid == Guid.Empty ? null : World.Characters.FirstOrDefault(x => x.GameData != null && x.GameData.be() == uid);
        }

        // Remembers the weapon an attack was built from: a weapon argument, or
        // else the one the attacker holds.
        private static void Built(object[] __args, cwt __result)
        {
            try
            {
                if (__result == null || __args.Length == 0) return;

                // A cd1 argument wins; otherwise the first argument's u().u() is used.
                cd1 weapon = __args.OfType<cd1>().FirstOrDefault() ?? (__args[0] as efk)?.u().u();
                // ConditionalWeakTable.Add throws on an existing key, hence the Remove; keys are
                // weak, so entries go away with their attacks.
                if (weapon != null) { weaponOf.Remove(__result); weaponOf.Add(__result, weapon); }
            }
            catch (Exception e) { PatchGuard.Failed("Combat.Built", e); }
        }

        private static Item Weapon(cwt a)
        {
            cd1 weapon;
            // Falls back to a.ai, and to null when neither is known.
            return weaponOf.TryGetValue(a, out weapon) ? new Item(weapon) : a.ai != null ? new Item(a.ai) : null;
        }

        // Only an attack made with a weapon names its ammunition.
        private static string Ammo(cwt a)
        {
            return weaponOf.TryGetValue(a, out _) || a.ai != null ? a.x.ToString() : null;
        }

        private static List<DamagePart> Parts(List<csk> list)
        {
            // Index records each part's position in the game's list, which Incoming uses to match
            // edited parts back.
            return list == null
                ? new List<DamagePart>()
                : list.Select((p, i) => new DamagePart { Type = p.b().ToString(), Amount = p.a(), Index = i }).ToList();
        }

        private static Exception DamageDone(bool __state, Exception __exception)
        {
            // Lowered only when Incoming reached its increment.
            if (__state) depth--;
            // Returning the exception unchanged lets Harmony rethrow it.
            return __exception;
        }

        private static void Incoming(nw __instance, cwt __0, out bool __state)
        {
            __state = false;
            try
            {
                depth++;
                // Set right after the increment, so the finalizer undoes exactly the increments
                // that happened.
                __state = true;

                // The depth is checked after counting, so the counter stays balanced even when
                // nothing fires.
                if (!Combat.ModifyIncomingDamage.Any || __0 == null || depth > MaxDepth) return;

                efk data = __instance.a1();
                if (data == null || data.p()) return;

                Run("incoming damage", () =>
                {
                    // Subscribers get copies of the parts; changes reach the game only through the
                    // loop below.
                    var d = new IncomingDamage
                    {
                        Target = Combat.OfData(__instance.a1()),
                        Attacker = Attacker(__0),
                        Weapon = Weapon(__0),
                        Ammo = Ammo(__0),
                        AttackerName = AttackerName(__0),
                        ByPlayer = ByPlayer(__0),
                        Hit = __0.b,
                        Critical = __0.e,
                        Parts = Parts(__0.f)
                    };

                    Combat.ModifyIncomingDamage.Run(h => h(d));

                    // A cancelled hit becomes a miss.
                    if (d.Cancelled) { __0.b = false; return; }

                    // Each game part i takes the amount of the first edited part with Index i,
                    // clamped to at least 0; a part removed from d.Parts becomes 0. E.g. parts
                    // [10, 5], with index 1 removed and index 0 set to 12, become [12, 0].
                    for (int i = 0; i < __0.f.Count; i++)
                    {
                        DamagePart part = d.Parts.FirstOrDefault(x => x != null && x.Index == i);
                        // The element is copied out, changed and stored back at i, so the change
                        // lands whether csk is a value or a reference type.
                        csk kept = __0.f[i];
                        kept.a(part == null ? 0 : Math.Max(0, part.Amount));
                        __0.f[i] = kept;
                    }
                });
            }
            catch (Exception e) { PatchGuard.Failed("Combat.Incoming", e); }
        }

        private static void Resolved(nw __instance, cwt __0, cru __result)
        {
            try
            {
                if (!Combat.AttackResolved.Any || __0 == null || depth > MaxDepth) return;

                efk data = __instance.a1();
                // When data.p() is true, the outcome is reported only if the result's c is set.
                if (data == null || data.p() && (__result == null || !__result.c)) return;

                Run("attack resolved", () =>
                {
                    // With no result the parts list is empty and Hit is false; HealthLost sums the
                    // amounts, e.g. 12 and 0 give 12.
                    List<DamagePart> parts = __result == null ? new List<DamagePart>() : Parts(__result.a);

                    var o = new AttackOutcome
                    {
                        Target = Combat.OfData(__instance.a1()),
                        Attacker = Attacker(__0),
                        Weapon = Weapon(__0),
                        Ammo = Ammo(__0),
                        AttackerName = AttackerName(__0),
                        ByPlayer = ByPlayer(__0),
                        Hit = __0.b && __result != null,
                        Critical = __0.e,
                        Killed = __result != null && __result.c,
                        Parts = parts,
                        HealthLost = parts.Sum(p => p.Amount)
                    };

                    Combat.AttackResolved.Run(h => h(o));
                });
            }
            catch (Exception e) { PatchGuard.Failed("Combat.Resolved", e); }
        }
    }
}
