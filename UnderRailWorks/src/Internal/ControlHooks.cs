/*
 * Harmony hooks that make controlled characters behave. Their AI turn is cut down to the awareness
 * poll, their moves refuse to pass the player's character or other controlled ones, and a tick
 * settles them onto a tile when a cut-short move leaves them between tiles. StepStarting and
 * StepDone bracket each move step so Passable knows, on the same thread, who is moving. Install
 * must run once before any of this takes effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks;
using TimelapseVertigo.Rules.Events;
using Microsoft.Xna.Framework;
using Ouroboros.Common;
using Ouroboros.Common.Aspects;
using Ouroboros.Common.Aspects.BoardGame;

namespace UnderRailWorks.Internal
{
    static class ControlHooks
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly;

        // The awareness poll we run for a controlled NPC; found once.
        static readonly MethodInfo Awareness = typeof(bm6).GetMethod("a", Any, null, new[] { typeof(eds) }, null);
        /// <summary>
        /// Tries field ab first, then m_ab; when neither exists it stays null and ResetTurnClock
        /// does nothing.
        /// </summary>
        static readonly FieldInfo TurnClock = typeof(bm6).GetField("ab", Any)
                                           ?? typeof(bm6).GetField("m_ab", Any);

        // How long each controlled character has stood between tiles.
        static readonly Dictionary<b0b, double> between = PerGame.Track(new Dictionary<b0b, double>(), "controlled characters between tiles");

        // The character whose move is being resolved.
        [ThreadStatic] static b0b stepping;

        // For a controlled character only the awareness poll runs; the rest
        // of its AI turn is skipped.
        static bool Step(bm6 __instance, eds __0)
        {
            // Cheap exit when nothing is controlled, so ordinary turns pay only for a count check.
            if (CharacterControl.Taken.Count == 0) return true;

            var c = __instance.a8();
            bool controlled;
            lock (CharacterControl.Taken) controlled = c != null && CharacterControl.Taken.ContainsKey(c);
            if (!controlled) return true;

            // Returning false from a Harmony prefix skips the original r7 call; if the poll
            // throws, the exception is logged and the turn is still skipped.
            try { if (Awareness != null) Awareness.Invoke(__instance, new object[] { __0 }); }
            catch (Exception e) { Log.Warn("control: awareness: " + e.Message); }
            return false;
        }

        // A controlled character whose move is cut short can stop between
        // tiles; once it has stood there a while, settle it on the nearest
        // free one.
        internal static void SettleTick(double seconds)
        {
            List<Character> taken;
            lock (CharacterControl.Taken)
            {
                if (CharacterControl.Taken.Count == 0) { between.Clear(); return; }
                taken = CharacterControl.Taken.Keys.Where(e => e.ag() != null).Select(Character.Of).ToList();
            }
            foreach (var c in taken)
            {
                var at = c.Position;
                // More than 0.05 from a whole coordinate on either axis counts as between tiles: X
                // 3.97 is 0.03 from 4 and counts as on the tile, while X 3.5 does not.
                bool off = Math.Abs(at.X - Math.Round(at.X)) > 0.05 || Math.Abs(at.Y - Math.Round(at.Y)) > 0.05;
                // A character that is on a tile, walking or dead has its timer dropped, so only an
                // unbroken run of standing still between tiles counts.
                if (!off || c.IsWalking || c.IsDead) { between.Remove(c.Entity); continue; }

                double waited;
                between.TryGetValue(c.Entity, out waited);
                waited += seconds;
                between[c.Entity] = waited;
                // Time adds up across ticks: with 0.25 s ticks the total goes 0.25, 0.5, 0.75, and
                // the move happens on the third tick. The timer is removed first, so a failed
                // search starts the wait over.
                if (waited < 0.6) continue;
                between.Remove(c.Entity);

                // Candidates come from around the rounded tile, with 2 as the range argument, and
                // are ranked by Manhattan distance to the exact position. FirstOrDefault gives
                // Point.Zero on an empty list, and that is read as nowhere to go; height and
                // facing are kept.
                var free = World.FreeTilesNear((int)Math.Round(at.X), (int)Math.Round(at.Y), 2)
                                .OrderBy(p => Math.Abs(p.X - at.X) + Math.Abs(p.Y - at.Y)).FirstOrDefault();
                if (free != Point.Zero) c.PlaceAt(new Vector3(free.X, free.Y, at.Z), c.Facing);
            }
        }

        internal static void ResetTurnClock(c5x e)
        {
            var aw = e == null ? null : e.GetAspect<bm6>();
            // Failures while writing the field are swallowed; Release calls this after removing an
            // entry.
            if (aw != null && TurnClock != null) { try { TurnClock.SetValue(aw, null); } catch { } }
        }

        static void StepStarting(bpr __instance)
        {
            try { stepping = ((Aspect<b0b>)__instance.l())?.a8(); }
            catch (Exception e) { PatchGuard.Failed("Control.StepStarting", e); }
        }

        /// <summary>
        /// Runs as a Harmony finalizer, so the mover is cleared even when the step throws.
        /// </summary>
        static void StepDone() { stepping = null; }

        // Runs for every game mode's passability check, whoever moves, so it
        // refuses only where the mover is one of ours and the other character
        // is the player's or another taken one.
        static void Passable(b0b __0, ref bool? __result)
        {
            try
            {
                var mover = stepping;
                var other = __0 as c5x;
                if (mover == null || other == null || other == mover || other.GetAspect<amc>() == null) return;
                // While the simulation is frozen nothing passes.
                if (Simulation.Frozen) { __result = false; return; }

                bool moverTaken, otherTaken;
                lock (CharacterControl.Taken)
                {
                    moverTaken = CharacterControl.Taken.ContainsKey(mover);
                    otherTaken = CharacterControl.Taken.ContainsKey(other);
                }
                // Leaving __result untouched keeps the game's own answer; this hook only ever
                // turns it to false.
                if (moverTaken && (other.o() || otherTaken)) __result = false;
            }
            catch (Exception e) { PatchGuard.Failed("Control.Passable", e); }
        }

        internal static void Install(Harmony harmony)
        {
            var step = typeof(bpr).GetMethod("fr", Any, null, new[] { typeof(TimeSpan), typeof(TimeSpan) }, null);
            if (step != null) harmony.Patch(step,
                prefix: new HarmonyMethod(typeof(ControlHooks).GetMethod(nameof(StepStarting), BindingFlags.NonPublic | BindingFlags.Static)),
                finalizer: new HarmonyMethod(typeof(ControlHooks).GetMethod(nameof(StepDone), BindingFlags.NonPublic | BindingFlags.Static)));

            // Every concrete game mode has its own copy, so each one is patched.
            foreach (var t in typeof(a7o).Assembly.GetTypes().Where(t => typeof(a7o).IsAssignableFrom(t) && !t.IsInterface && !t.IsAbstract))
            {
                // Only a public instance kq taking one b0b is patched; types without one are
                // skipped.
                var m = t.GetMethod("kq", BindingFlags.Public | BindingFlags.Instance, null,
                                    new[] { typeof(b0b) }, null);
                if (m != null) harmony.Patch(m, postfix: new HarmonyMethod(typeof(ControlHooks).GetMethod(nameof(Passable), BindingFlags.NonPublic | BindingFlags.Static)));
            }

            harmony.Patch(typeof(bm6).GetMethod("r7", Any, null, new[] { typeof(eds) }, null),
                          prefix: new HarmonyMethod(typeof(ControlHooks).GetMethod(nameof(Step), BindingFlags.NonPublic | BindingFlags.Static)));

            Log.Write("control: hooks in place (awareness " + (Awareness != null) + ", turn clock " + (TurnClock != null) + ")");
        }
    }
}
