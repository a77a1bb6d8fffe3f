/*
 * Connects game methods to the mod API through Harmony. Install patches four methods, and each
 * hook passes the game's call on to Hud, Prices or Trade. The price hooks are postfixes that
 * replace the computed float with what Prices returns. The trade method gets a prefix and a
 * postfix that share a bool through __state, so Trade.RaiseDealt only follows a deal that
 * Trade.RaiseDealing let through. Every hook catches and logs its own exceptions, so a failing
 * handler never reaches the game.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    internal static class HudHooks {

        internal static void Install(HarmonyLib.Harmony harmony) {
            var m = new Func<string, HarmonyMethod>(n => new HarmonyMethod(typeof(HudHooks).GetMethod(n, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)));
            harmony.Patch(typeof(ci3).GetMethod("a", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(bool) }, null), null, m("Toggled"));
            harmony.Patch(typeof(dvp).GetMethod("aqd", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(efk) }, null), null, m("Markup"));
            harmony.Patch(typeof(b6o).GetMethod("d", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, Type.EmptyTypes, null), null, m("SellFactorHook"));
            harmony.Patch(typeof(b6o).GetMethod("h", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(object), typeof(b25) }, null),
                m("DealStarting"), m("DealDone"));
        }

        /// <summary>
        /// Returning false skips the game method, and the same value reaches DealDone through
        /// __state. If raising the event throws, the deal goes ahead as if it were allowed.
        /// </summary>
        static bool DealStarting(b6o __instance, ref bool __state) {
            try { return __state = Trade.RaiseDealing(__instance); }
            catch (Exception e) { Log.Warn("trade: " + e.Message); return __state = true; }
        }
        static void DealDone(bool __state) {
            if (!__state) return;
            try { Trade.RaiseDealt(); }
            catch (Exception e) { Log.Warn("trade: " + e.Message); }
        }

        static void Toggled(bool __0) {
            try { Hud.Toggled(__0); } catch (Exception e) { Log.Warn("hud: " + e.Message); }
        }
        static void Markup(dvp __instance, ref float __result) {
            // If Prices.Buy throws, __result keeps the game's value because the assignment never
            // happens.
            try { __result = Prices.Buy(__instance, __result); } catch (Exception e) { Log.Warn("prices: " + e.Message); }
        }
        static void SellFactorHook(ref float __result) {
            try { __result = Prices.Sell(__result); } catch (Exception e) { Log.Warn("prices: " + e.Message); }
        }
    }
}
