/*
 * Harmony patches that let the remote services step into the game. A prefix on tf.lj turns each
 * player order into a PlayerOrder event that listeners may cancel. A prefix on crp.aho holds
 * combat back while Simulation is frozen, and a postfix on d6f.arh refuses saving for a mirror. A
 * prefix on ix.a replaces the tick while frozen with one that advances only a fixed set of action
 * types. Install must run before any of this takes effect; the patches keep no state of their own
 * beyond the Simulation flags they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>The patches the remote services rely on: player orders, the combat gate,
    /// saving while mirrored and the frozen character tick.</summary>
    internal static class RemoteHooks
    {
        /// <summary>Every order the player gives, handed to the <c>Simulation.PlayerOrdering</c>
        /// listeners first; a listener may cancel it. No listener is allowed to throw.</summary>
        private static bool Order(bad __0)
        {
            // Returning true lets the game's own order handling run; with no listeners no event is
            // built at all.
            if (__0 == null || !Simulation.PlayerOrdering.Any) return true;
            try
            {
                // Kind starts as Other, so an order that matches none of the type checks below
                // still reaches the listeners.
                var ev = new PlayerOrder { Kind = PlayerOrderKind.Other };
                var arg = __0.a();
                // Only an atl whose argument is an ak1 counts as a walk; that tile's coordinates
                // become X and Y.
                if (__0 is atl && arg is ak1 walk)
                {
                    var p = walk.n();
                    ev.Kind = PlayerOrderKind.Walk;
                    ev.X = p.X;
                    ev.Y = p.Y;
                }
                else if (__0 is mm) ev.Kind = PlayerOrderKind.Attack;
                else if (__0 is c5o) ev.Kind = PlayerOrderKind.Talk;
                else if (__0 is buw) ev.Kind = PlayerOrderKind.Use;
                else if (__0 is du || __0 is e06)
                {
                    ev.Kind = PlayerOrderKind.Ability;
                    var act = ((em8)__0).ati();
                    // The null-conditional chains leave AbilityId and ItemId null when the order
                    // has no action or the action lacks that part, instead of throwing.
                    ev.AbilityId = act?.p()?.GetType().FullName;
                    ev.ItemId = (act?.b9() as coh)?.qe().ToString();
                    if (arg is ak1 tile)
                    {
                        ev.TargetsTile = true;
                        ev.X = tile.n().X;
                        ev.Y = tile.n().Y;
                    }
                    var player = World.Player;
                    // A null argument counts as self-targeted, as does the player's own entity.
                    ev.TargetsSelf = arg == null || (player != null && arg == (object)player.Entity);
                }
                else if (__0 is f3)
                {
                    ev.Kind = PlayerOrderKind.Travel;
                    if (arg is ak1 tile)
                    {
                        ev.X = tile.n().X;
                        ev.Y = tile.n().Y;
                    }
                }
                // Any order whose argument is a b0b reports that entity's id; only Use orders take
                // X and Y from its rounded map position, e.g. 12.4 gives 12 and 12.6 gives 13.
                if (arg is b0b targeted)
                {
                    ev.TargetEntityId = ((cae)targeted).qe().ToString();
                    var at = Entities.MapPosition(targeted);
                    if (ev.Kind == PlayerOrderKind.Use)
                    {
                        ev.X = (int)Math.Round(at.X);
                        ev.Y = (int)Math.Round(at.Y);
                    }
                    // Target is filled only for a c5x that carries an amc aspect.
                    if (targeted is c5x other && ((b0b)other).GetAspect<amc>() != null) ev.Target = Character.Of(other);
                }
                Simulation.PlayerOrdering.Run(h => h(ev));
                // A listener that sets Cancelled makes the prefix return false, so Harmony skips
                // the game's method and the order is dropped.
                return !ev.Cancelled;
            }
            catch (Exception e)
            {
                Log.Warn("player order: " + e.Message);
                // Any failure lets the order through unchanged, so a throwing listener cannot
                // block play.
                return true;
            }
        }

        /// <summary>Lets the game's combat gate run only while the simulation is not
        /// frozen.</summary>
        private static bool Combat()
        {
            // Returning false while frozen makes Harmony skip the original combat method entirely.
            return !Simulation.Frozen;
        }

        /// <summary>A mirrored game cannot save.</summary>
        private static void CanSave(ref bool __result)
        {
            // As a postfix this only ever turns a yes into a no; it never allows a save the game
            // refused.
            if (__result && Simulation.IsMirror) __result = false;
        }

        /// <summary>
        /// While frozen this replaces the whole tick of ix: only tasks whose action is one of the
        /// eight listed types run, each given the same two TimeSpan arguments, and all other tasks
        /// wait until the freeze ends.
        /// </summary>
        private static bool Tick(ix __instance, TimeSpan __0, TimeSpan __1)
        {
            try
            {
                if (!Simulation.Frozen) return true;
                var tasks = __instance.g8();
                // Iterating a copy lets finished tasks be removed from tasks without breaking the
                // loop.
                foreach (var task in tasks.ToList())
                {
                    if (task.c) continue;

                    var action = task.a;
                    if (!(action is em1) && !(action is qy) && !(action is bpr) && !(action is dnf)
                        && !(action is bsz) && !(action is d3q) && !(action is ad6) && !(action is c7))
                        continue;
                    var result = action.n(__0, __1);
                    // task.c is checked again because running the action may set it; a Busy result
                    // leaves the task in place for the next tick.
                    if (result == dc4.Busy || task.c) continue;
                    // A task whose b is atp.Low is dropped after any non-Busy result, an
                    // atp.Medium one only after Success; otherwise the action's v is called on the
                    // instance and the task stays.
                    if (task.b == atp.Low || (result == dc4.Success && task.b == atp.Medium))
                        tasks.Remove(task);
                    else
                        action.v((cix)__instance);
                }
                // Returning false skips the game's own tick, so nothing outside the listed actions
                // advances.
                return false;
            }
            catch (Exception e)
            {
                PatchGuard.Failed("Remote.Tick", e);
                // On failure PatchGuard records it and the original tick runs instead.
                return true;
            }
        }

        internal static void Install(Harmony harmony)
        {
            // Looks up a private static patch method of this class by name.
            HarmonyMethod Find(string name) => new HarmonyMethod(typeof(RemoteHooks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
            // Exact parameter types and DeclaredOnly pick a single overload; Order, Tick and
            // Combat are installed as prefixes, CanSave as a postfix.
            harmony.Patch(typeof(tf).GetMethod("lj", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { typeof(bad) }, null),
                          Find(nameof(Order)));
            harmony.Patch(typeof(ix).GetMethod("a", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { typeof(TimeSpan), typeof(TimeSpan) }, null),
                          Find(nameof(Tick)));
            harmony.Patch(typeof(crp).GetMethod("aho", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, new[] { typeof(e6d) }, null),
                          Find(nameof(Combat)));
            // d6f is looked up by name in the assembly that holds cnk.
            harmony.Patch(typeof(cnk).Assembly.GetType("d6f").GetMethod("arh", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null),
                          postfix: Find(nameof(CanSave)));
            Log.Write("remote: hooks in place");
        }
    }
}
