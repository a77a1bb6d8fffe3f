/*
 * Installs Harmony patches that turn game calls into add-on hook events. Container opening
 * (c7j.mz) gets a prefix that records whether the container was unsearched and a postfix that
 * raises Containers.Opened. kl and kk get postfixes for ItemTaken and ItemPut. Loot rolls (ery.mx)
 * are snapshotted before and diffed after for Loot.Generated. Lock attempts (d2b.a) run
 * ModifyAttempt in a prefix that can skip the game's own attempt, and Attempted in a postfix.
 * __state carries data from each prefix to its postfix within one call, and handler failures are
 * logged rather than allowed to break the game.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TimelapseVertigo.Playfield.Locale;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    internal static class ContainerHooks
    {
        internal static void Install(Harmony harmony)
        {
            // Looks up a patch method of this class by name, whatever its visibility.
            Func<string, HarmonyMethod> m = n => new HarmonyMethod(typeof(ContainerHooks).GetMethod(n,
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public));

            // Opening a container, whoever the opener is.
            harmony.Patch(typeof(c7j).GetMethod("mz", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new[] { typeof(c5x), typeof(string) }, null),
                prefix: m("OpenBefore"), postfix: m("Opened"));
            // kl and kk take an untyped third argument; Taken and Put read it as the taker.
            harmony.Patch(typeof(c7j).GetMethod("kl", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new[] { typeof(dbi), typeof(coh), typeof(object) }, null),
                postfix: m("Taken"));
            harmony.Patch(typeof(c7j).GetMethod("kk", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new[] { typeof(dbi), typeof(coh), typeof(object) }, null),
                postfix: m("Put"));
            harmony.Patch(typeof(ery).GetMethod("mx", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, Type.EmptyTypes, null),
                prefix: m("RollBefore"), postfix: m("Rolled"));

            // The lock attempt itself: doors, containers and the rest all go through this one method.
            harmony.Patch(typeof(d2b).GetMethod("a", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public, null, new[] { typeof(amc), typeof(TimelapseVertigo.Playfield.Locale.LockType), typeof(int) }, null),
                prefix: m("LockBefore"), postfix: m("LockAfter"));
        }

        /// <summary>
        /// __state is true when d(), the flag Container.Searched reads, was still false before
        /// opening. A failure reports to PatchGuard and counts as not first.
        /// </summary>
        static void OpenBefore(c7j __instance, out bool __state)
        {
            try { __state = !__instance.d(); }
            catch (Exception e) { PatchGuard.Failed("Containers.OpenBefore", e); __state = false; }
        }
        static void Opened(c7j __instance, c5x __0, bool __state, bool __runOriginal)
        {
            // __runOriginal is false when a prefix skipped mz, and then no Opened event is raised.
            // A null opener gives a null Character.
            if (!Containers.Opened.Any || !__runOriginal) return;
            try
            {
                var a = new Container(__instance);
                var d = __0 == null ? null : Character.Of(__0);
                var e = new ContainerOpened { Container = a, Character = d, FirstTime = __state };
                Containers.Opened.Run(h => h(e));
            }
            catch (Exception e) { Log.Warn("containers: " + e.Message); }
        }
        static void Taken(c7j __instance, coh __1, object __2)
        {
            if (!Containers.ItemTaken.Any || __1 == null) return;
            try
            {
                // Only an amc third argument names a taker. Anything else, including null, is
                // reported as the player.
                var c = __2 is amc ? Character.Of(((amc)__2).a8()) : World.Player;
                var a = new Container(__instance); var i = new Item(__1);
                var e = new ContainerItem { Container = a, Item = i, Character = c };
                Containers.ItemTaken.Run(h => h(e));
            }
            catch (Exception e) { Log.Warn("containers: " + e.Message); }
        }
        static void Put(c7j __instance, coh __1, object __2)
        {
            if (!Containers.ItemPut.Any || __1 == null) return;
            try
            {
                // Same taker rule as Taken.
                var c = __2 is amc ? Character.Of(((amc)__2).a8()) : World.Player;
                var a = new Container(__instance); var i = new Item(__1);
                var e = new ContainerItem { Container = a, Item = i, Character = c };
                Containers.ItemPut.Run(h => h(e));
            }
            catch (Exception e) { Log.Warn("containers: " + e.Message); }
        }

        // The contents a fresh roll is about to put in a bag: snapshotted before it fills, diffed after.
        static void RollBefore(ery __instance, out System.Collections.Generic.HashSet<coh> __state)
        {
            try
            {
                __state = null;
                // No snapshot is taken when there are no Generated handlers or when a() is already
                // true. Rolled then sees a null state and raises nothing.
                if (!Loot.Generated.Any || __instance.a()) return;
                var b = Target(__instance);
                // A snapshot of the bag's items before the roll. If Target finds no bag, the state
                // stays null.
                if (b != null) __state = new System.Collections.Generic.HashSet<coh>(b.z2());
            }
            catch (Exception e) { PatchGuard.Failed("Containers.RollBefore", e); __state = null; }
        }
        static void Rolled(ery __instance, System.Collections.Generic.HashSet<coh> __state)
        {
            // Fires only when a() went from false to true during this call. A call that started
            // with a() already true never reaches here with a snapshot.
            if (__state == null || !__instance.a()) return;
            try
            {
                // Target resolves the bag the same way as in the prefix, so the diff compares one
                // bag.
                var b = Target(__instance); if (b == null) return;
                var e = __instance.a8();
                var a = e.GetAspect<amc>();
                var c = e.GetAspect<bim>() as c7j;
                // Added holds items not present before: a bag with {A} that now holds {A, B, C}
                // reports B and C. Character is set only when the entity has amc with aa();
                // Container is set only when it has a c7j aspect.
                var t = new LootTarget
                {
                    Bag = b,
                    Character = a != null && a.aa() != null ? Character.Of(e) : null,
                    Container = c == null ? null : new Container(c),
                    Added = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(System.Linq.Enumerable.Where(b.z2(), i => !__state.Contains(i)), i => new Item(i)))
                };
                Loot.Generated.Run(h => h(t));
            }
            catch (Exception e) { Log.Warn("loot: " + e.Message); }
        }
        static dbi Target(ery g)
        {
            var e = g.a8();
            if (e == null) return null;
            var a = e.GetAspect<amc>();
            // A character's m() bag takes precedence over a container's air() when the entity has
            // both.
            if (a != null && a.aa() != null) return a.aa().m();
            var c = e.GetAspect<bim>() as c7j;
            return c == null ? null : c.air();
        }

        // A hook may add a bonus or make the result: a forced success adds 100000 to the attempt, a forced
        // failure skips the game's own attempt. Attempted hears the result the attempt ended with.
        static bool LockBefore(d2b __instance, amc __0, TimelapseVertigo.Playfield.Locale.LockType __1, ref int __2, ref c9b __result, out LockAttempt __state)
        {
            bool s = true;
            __state = null;
            // With no handlers on either hook, __state stays null and LockAfter does nothing.
            if (!Locks.ModifyAttempt.Any && !Locks.Attempted.Any) return true;
            try
            {
                var c = __0 == null ? null : Character.Of(__0.a8());
                var k = __1 == TimelapseVertigo.Playfield.Locale.LockType.Lockpick ? LockKind.Lockpicking : LockKind.Hacking;
                // ToolBonus records the tool bonus before any change. Skill is 0 when there is no
                // character.
                var a = new LockAttempt { Lock = new ObjectLock(__instance), Character = c, Kind = k, ToolBonus = __2, Skill = c == null ? 0 : c.Skill(k == LockKind.Lockpicking ? "Lockpicking" : "Hacking") };
                Locks.ModifyAttempt.Run(h => h(a));
                __state = a;
                // Returning false skips d2b.a. Harmony still runs the postfix, so Attempted sees
                // the Failed result set here.
                if (a.Force == false) { __result = c9b.Failed; return false; }
                // A forced success ignores Bonus. Otherwise Bonus is added: a tool bonus of 10
                // with Bonus 5 passes 15 to the game.
                if (a.Force == s) __2 += 100000; else __2 += a.Bonus;
            }
            catch (Exception e) { Log.Warn("locks: " + e.Message); }
            return true;
        }
        static void LockAfter(c9b __result, LockAttempt __state)
        {
            // Nothing is reported when no state was recorded or no Attempted handlers exist.
            if (__state == null || !Locks.Attempted.Any) return;
            var a = __state;
            // Bonus is copied as the handlers set it, even when a forced success left it unused.
            // Success reflects the final result.
            var e = new LockResult { Lock = a.Lock, Character = a.Character, Kind = a.Kind, Skill = a.Skill, ToolBonus = a.ToolBonus, Bonus = a.Bonus, Forced = a.Force, Success = __result == c9b.Success };
            try { Locks.Attempted.Run(h => h(e)); } catch (Exception x) { Log.Warn("locks: " + x.Message); }
        }
    }
}
