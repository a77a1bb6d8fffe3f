/*
 * Raises Characters.Spawned when a character entity's start-up succeeds, and tells handlers
 * whether it happened inside a zone start. Install patches aud.bc with a prefix and a finalizer
 * that count nested zone starts in a per-thread counter. It patches b0b.bc with a postfix that
 * reads that counter as WithZone.
 */
using System;
using System.Reflection;
using HarmonyLib;
using TimelapseVertigo.Rules.Characters;
using UnderRailWorks.Internal;

namespace UnderRailWorks
{
    /// <summary>
    /// The characters of the world other than the player.
    /// </summary>
    public static class Characters
    {
        /// <summary>
        /// A character's behaviour has started (b0b.bc, the entity starting up).
        /// </summary>
        public static readonly Hook<Action<CharacterSpawn>> Spawned =
            new Hook<Action<CharacterSpawn>>("Characters." + nameof(Spawned));
    }

    // ------------------------------------------------------------- classes

    /// <summary>A character's behaviour has started.</summary>
    public sealed class CharacterSpawn
    {
        /// <summary>
        /// Internal, so only this library's code creates these and handlers can only read them.
        /// </summary>
        internal CharacterSpawn() { }

        /// <summary>The character whose behaviour started.</summary>
        public Character Character { get; internal set; }
        /// <summary>True if this happened while a zone was being started, false otherwise</summary>
        public bool WithZone { get; internal set; }
    }
}

namespace UnderRailWorks.Internal
{
    internal static class CharacterEventHooks
    {
        // Non-zero while a zone is being started.
        [ThreadStatic]
        private static int areaStarting;

        /// <summary>
        /// Counts rather than flags, so nested starts keep WithZone true until the outermost one
        /// ends. ThreadStatic keeps each thread's count separate.
        /// </summary>
        private static void AreaStarting() { areaStarting++; }
        /// <summary>
        /// Runs as a finalizer, so it lowers the count even when aud.bc throws. The count never
        /// goes below zero.
        /// </summary>
        private static void AreaStarted() { if (areaStarting > 0) areaStarting--; }

        private static void EntityStarted(b0b __instance, bool __result)
        {
            try
            {
                // A false result means the start did not complete, and nothing is raised. With no
                // handlers the checks below are skipped as well.
                if (!__result || !Characters.Spawned.Any) return;
                var d = __instance as c5x;
                // Only a c5x with an amc aspect whose aa() is set is passed on.
                if (d == null || d.GetAspect<amc>() == null || d.GetAspect<amc>().aa() == null) return;
                Characters.Spawned.Run(h => h(new CharacterSpawn { Character = Character.Of(d),
                    WithZone = areaStarting > 0 }));
            }
            catch (Exception e) { PatchGuard.Failed("CharacterEventHooks." + "EntityStarted", e); }
        }

        internal static void Install(Harmony harmony)
        {
            Func<string, HarmonyMethod> hook = n =>
                new HarmonyMethod(typeof(CharacterEventHooks).GetMethod(n,
                    BindingFlags.Static | BindingFlags.NonPublic));
            var mc = typeof(aud).GetMethod("bc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null);
            var ec = typeof(b0b).GetMethod("bc", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(bool) }, null);
            // Both lookups are checked before either method is patched, so a missing method leaves
            // neither patched.
            if (mc == null || ec == null)
                throw new MissingMethodException("" + "aud.bc / b0b.bc");
            harmony.Patch(mc,
                prefix: hook.Invoke(nameof(AreaStarting)),
                finalizer: hook.Invoke(nameof(AreaStarted)));
            harmony.Patch(ec, postfix: hook.Invoke(nameof(EntityStarted)));
        }
    }
}
