/*
 * Intercepts a game method that acts for a character (its first argument) on an object and returns
 * a bool, so mods can veto uses and handle placed objects. Install patches the same method twice.
 * Acting runs at priority 800, ahead of Using, and opens a party context with Party.Begin. Acted,
 * a finalizer, closes that context with Party.End even when the method is skipped or throws. Using
 * then vetoes the use, runs a placed object's OnUse in place of the game's logic, or lets the game
 * proceed.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Ouroboros.Common.Aspects;
using UnderRailWorks;

namespace UnderRailWorks.Internal {
    internal static class UseHooks {
        const BindingFlags All = BindingFlags.Static | BindingFlags.NonPublic;
        static bool Using(bim __instance, c5x __0, ref bool __result) {
            try {
                if (__0 != null && ((Aspect<c5x>)__instance).a8() != null && !Party.Allows(PartyNeed.Use, ((cae)((Aspect<c5x>)__instance).a8()).qe().ToString(), UnderRailWorks.Character.Of(__0))) {
                    // A use that Party.Allows rejects returns false, and the game method does not
                    // run.
                    __result = false; return false;
                }
                var p = World.PlacementOf(((Aspect<c5x>)__instance).a8());
                if (p == null || p.OnUse == null) return true;
                var ch = __0 == null ? null : UnderRailWorks.Character.Of(__0);
                try { p.OnUse(ch); }
                catch (Exception e) { ModErrors.Report(ModErrors.ModOf(p.OnUse.Method.DeclaringType) ?? "?", "a placed object's use", e, true); }
                // Once an OnUse exists, the use counts as handled even if OnUse threw.
                __result = true; return false;
            } catch (Exception e) { Log.Warn("objects: use failed: " + e.Message); return true; }
        }

        [HarmonyPriority(800)]
        static void Acting(c5x __0, out UnderRailWorks.Character __state) {
            try { __state = Party.Begin(__0 == null ? null : UnderRailWorks.Character.Of(__0)); }
            catch (Exception e) { PatchGuard.Failed("Interactions.Acting", e); __state = null; }
        }
        static void Acted(UnderRailWorks.Character __state) { try { Party.End(__state); } catch (Exception e) { PatchGuard.Failed("Interactions.Acted", e); } }

        internal static void Install(HarmonyLib.Harmony harmony) {
            var use = typeof(bim).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .First(m => m.Name == "a" && m.GetParameters().Length == 4 && m.GetParameters()[0].ParameterType == typeof(c5x) && m.ReturnType == typeof(bool));
            harmony.Patch(use, new HarmonyMethod(typeof(UseHooks).GetMethod("Acting", All)), null, null, new HarmonyMethod(typeof(UseHooks).GetMethod("Acted", All)));
            harmony.Patch(use, new HarmonyMethod(typeof(UseHooks).GetMethod("Using", All)));
        }
    }
}
