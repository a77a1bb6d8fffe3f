/*
 * Gives mods three things around the game's stealth rules: a noise that sends nearby characters to
 * look, questions of whether one character notices another, and hooks on the game's detection roll
 * and instant-detection check. Notice and NoticesAt call the same two game checks that
 * StealthHooks patches, so every probe they make also runs the ModifyDetection and ModifyInstant
 * hooks. A hook gets a Detection or InstantDetection seeded with the game's result, and its
 * changes become the check's result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // One step of the game's detection roll: the observer's detection against the target's stealth,
    // with distance, sight range, angle and light.
    public sealed class Detection {
        internal Detection() {}
        ///The character in the roll.
        public Character Target { get; internal set; }
        public int ObserverDetection { get; internal set; }
        public int TargetStealth { get; internal set; }
        public double Distance { get; internal set; }
        public double SightRange { get; internal set; }
        public double Angle { get; internal set; }
        public double Light { get; internal set; }
        public bool Darkvision { get; internal set; }
        /// The roll's result for this step; set to change it.
        public double Rate { get; set; }
    }

    // The game's instant-detection check: detection against stealth alone.
    public sealed class InstantDetection {
        internal InstantDetection() {}
        public int ObserverDetection { get; internal set; }
        public int TargetStealth { get; internal set; }
        /// The game's answer; set to change whether the character is detected at once.
        public bool Instant { get; set; }
    }

    public static class Stealth {
        /// A noise at a tile: the characters in the player's area within the radius, nearest first,
        /// that aren't in the party or fighting, and that go to look. Nothing outside a game.
        public static IList<Character> MakeNoise(Microsoft.Xna.Framework.Point tile, int radius) {
            var heard = new List<Character>();
            var player = World.Player;
            var area = player == null ? null : player.Area;
            // A negative radius reaches no one; a radius of 0 reaches only characters standing on
            // the tile.
            if (area == null || radius < 0) return heard;
            var at = new Microsoft.Xna.Framework.Vector2(tile.X, tile.Y);
            // Distance is straight-line between the tile and each character's position, so with
            // radius 5 a character 3 across and 4 down is at exactly 5 and is included. The query
            // is lazy and is evaluated during the loop below.
            var near = World.Characters
                .Where(c => !c.IsPlayer && c.Area == area)
                .Select(c => new { c, d = Microsoft.Xna.Framework.Vector2.Distance(new Microsoft.Xna.Framework.Vector2(c.Position.X, c.Position.Y), at) })
                .Where(x => x.d <= radius)
                .OrderBy(x => x.d)
                .Select(x => x.c);
            foreach (var c in near) {
                if (Party.Contains(c) || Combat.IsFighting(c)) continue;
                // Only characters for which Ai.Investigate reports true are returned, nearest
                // first.
                if (Ai.Investigate(c, tile)) heard.Add(c);
            }
            return heard;
        }

        /// Whether the observer notices the player, and from how far. Null when there's no player.
        public static Notice Notice(Character observer) {
            var player = World.Player;
            return player == null ? null : Notice(observer, player);
        }

        /// Whether the observer notices the other character.
        public static Notice Notice(Character observer, Character target) {
            try {
                var setup = NoticeSetup.Of(observer, target);
                if (setup == null) return null;
                // The result's distance comes from the two real positions; the roll below uses
                // each stepped distance instead.
                var distance = bnx.a(d6e.a(((b0b)setup.Obs).aj()), (b0b)setup.Me);
                var angle = bnx.a(d6e.b(((b0b)setup.Obs).acr()), ((b0b)setup.Obs).ao(), d6e.b(((b0b)setup.Me).acr()));
                var level = setup.Me.l();
                // The instant check first; otherwise step in from sight range to the farthest
                // distance the roll succeeds at.
                if (bui.a(setup.Detection, setup.Stealth)) return new Notice { Distance = distance, SightRange = setup.SightRange, Instant = true, Within = setup.SightRange };
                double reaches = 0;
                // The scan makes up to SightRange / 0.1 rolls, each through the patched roll. With
                // sight range 10 and the first success at 6.3, Within is 6.3; with no success it
                // stays 0.
                for (double step = setup.SightRange; step > 0; step -= 0.1)
                    if (bui.a(setup.T, setup.Detection, setup.Stealth, step, setup.SightRange, angle, level, setup.O.aq()) > 0) {
                        // Rounding takes out the drift of repeated 0.1 subtractions, which would
                        // otherwise leave values a hair off the tenth.
                        reaches = Math.Round(step, 1);
                        break;
                    }
                return new Notice { Distance = distance, SightRange = setup.SightRange, Within = reaches };
            } catch (Exception e) { Log.Write("stealth: notice: " + e.Message); return null; }
        }

        /// Whether the observer notices the player at a tile.
        public static bool NoticesAt(Character observer, Microsoft.Xna.Framework.Point tile) {
            var player = World.Player;
            return player != null && NoticesAt(observer, player, tile);
        }

        /// Whether the observer notices the other character at a tile.
        public static bool NoticesAt(Character observer, Character target, Microsoft.Xna.Framework.Point tile) {
            try {
                var setup = NoticeSetup.Of(observer, target);
                if (setup == null) return false;
                var distance = bnx.a(d6e.a(((b0b)setup.Obs).aj()), tile);
                // Out-of-range tiles fail before the instant check. This matches Notice.Noticing,
                // where an instant success still needs the target within sight range.
                if (distance > setup.SightRange) return false;
                if (bui.a(setup.Detection, setup.Stealth)) return true;
                var angle = bnx.a(d6e.b(((b0b)setup.Obs).acr()), ((b0b)setup.Obs).ao(), new Microsoft.Xna.Framework.Vector2(tile.X, tile.Y));
                // One roll at the tile's real distance and angle from the observer.
                return bui.a(setup.T, setup.Detection, setup.Stealth, distance, setup.SightRange, angle, setup.Me.l(), setup.O.aq()) > 0;
            } catch (Exception e) { Log.Write("stealth: notices at: " + e.Message); return false; }
        }

        /// The per-step detection roll and the instant-detection check; see Detection and
        /// InstantDetection.
        public static readonly Hook<Action<Detection>> ModifyDetection = new Hook<Action<Detection>>("Stealth.ModifyDetection");
        public static readonly Hook<Action<InstantDetection>> ModifyInstant = new Hook<Action<InstantDetection>>("Stealth.ModifyInstant");
    }

    // Postfixes on the game's detection roll and instant-detection check.
    static class StealthHooks {
        internal static void Install(Harmony harmony) {
            Func<string, HarmonyMethod> m = n => new HarmonyMethod(typeof(StealthHooks).GetMethod(n, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic));
            // The two overloads of bui.a are told apart by their parameter types: the
            // eight-parameter one is the step roll, the two-int one the instant check.
            harmony.Patch(typeof(bui).GetMethod("a", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(efk), typeof(int), typeof(int), typeof(double), typeof(double), typeof(double), typeof(double), typeof(bool) }, null),
                postfix: m("Rate"));
            harmony.Patch(typeof(bui).GetMethod("a", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(int), typeof(int) }, null),
                postfix: m("Instant"));
        }

        /// <summary>
        /// Harmony passes the arguments by position as __0 to __7. With no hook registered, the
        /// game's rate is left untouched and no Detection is built.
        /// </summary>
        static void Rate(efk __0, int __1, int __2, double __3, double __4, double __5, double __6, bool __7, ref double __result) {
            if (!Stealth.ModifyDetection.Any) return;
            try {
                var d = new Detection { Target = Combat.OfData(__0), ObserverDetection = __1, TargetStealth = __2, Distance = __3, SightRange = __4, Angle = __5, Light = __6, Darkvision = __7, Rate = __result };
                // Every hook gets the same Detection, so each sees the Rate left by the hooks run
                // before it.
                Stealth.ModifyDetection.Run(h => h(d));
                // If a hook throws, a warning is logged and the game's rate stands, because the
                // rate is written back only after all hooks have run.
                __result = d.Rate;
            } catch (Exception e) { Log.Warn("stealth: " + e.Message); }
        }

        static void Instant(int __0, int __1, ref bool __result) {
            try {
                if (!Stealth.ModifyInstant.Any) return;
                var d = new InstantDetection { ObserverDetection = __0, TargetStealth = __1, Instant = __result };
                Stealth.ModifyInstant.Run(h => h(d));
                // As in Rate, the answer is written back only when every hook has returned; a
                // failure goes to PatchGuard instead.
                __result = d.Instant;
            } catch (Exception e) { PatchGuard.Failed("Stealth.Instant", e); }
        }
    }
}
