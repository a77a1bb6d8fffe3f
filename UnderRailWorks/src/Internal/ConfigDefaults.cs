/*
 * A Harmony prefix on ls.a() records whether the settings file at d5x.f() is missing. The postfix
 * receives that flag through __state and switches the option on only for a load that began with no
 * file. Existing files are left exactly as read.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    // A config.dat the game writes the first time there's none turns "Sprite Target Mask" on; a config.dat
    // that already exists is the player's answer, and gets what they gave.
    internal static class ConfigDefaults
    {
        private static void Loading(ref bool __state)
        {
            // If the existence check itself throws, the flag is false and the loaded settings are
            // left alone.
            try { __state = !File.Exists(d5x.f()); }   // no file to say otherwise: the next read of it is the first one
            catch { __state = false; }
        }

        private static void Loaded(ls __result, bool __state)
        {
            // Returns at once for loads that found a file or returned null. r.e is set only when
            // it is off, so the log line appears only when something changed.
            if (!__state || __result == null) return;
            try
            {
                var r = __result.g();
                if (r != null && !r.e) { r.e = true; Log.Write("config: new config.dat, Sprite Target Mask on"); }
            }
            catch (Exception e) { Log.Warn("config: " + e.Message); }
        }

        internal static void Install(Harmony harmony)
        {
            Func<string, HarmonyMethod> method = n => new HarmonyMethod(typeof(ConfigDefaults).GetMethod(n,
                BindingFlags.Static | BindingFlags.NonPublic));
            harmony.Patch(typeof(ls).GetMethod("a", BindingFlags.Static | BindingFlags.Public, null, Type.EmptyTypes, null),
                prefix: method("Loading"), postfix: method("Loaded"));
        }
    }
}
