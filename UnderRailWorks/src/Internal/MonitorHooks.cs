/*
 * A prefix on the game's event method, found by name and parameter type, that raises
 * Monitors.ViewChanged. Any other event type passes by untouched, and the game's own method still
 * runs after the prefix.
 */
using System;
using System.Reflection;
using HarmonyLib;

namespace UnderRailWorks.Internal
{
    /// <summary>
    /// Monitors.ViewChanged: when a character opens or closes a monitor window.
    /// </summary>
    /// <remarks>
    /// Runs before bx4.cr(epm); an nq event is reported as started, an ehk event as not.
    /// </remarks>
    internal static class MonitorHooks
    {
        internal static void Install(HarmonyLib.Harmony h)
        {
            h.Patch(typeof(bx4).GetMethod("cr", BindingFlags.Instance | BindingFlags.Public, null, new[] { typeof(epm) }, null),
                prefix: new HarmonyMethod(typeof(MonitorHooks).GetMethod("Event", BindingFlags.Static | BindingFlags.NonPublic)));
        }

        static void Event(epm __0)
        {
            // Returns before any work when no handler is registered.
            if (__0 == null || !Monitors.ViewChanged.Any) return;
            try
            {
                var started = __0 is nq;
                if (!started && !(__0 is ehk)) return;
                var who = __0.d() == null ? null : Character.Of(__0.d());
                var monitor = __0.c() == null ? null : new WorldObject(__0.c().a8());
                // An event whose character or monitor can't be resolved is dropped, so handlers
                // always get both.
                if (who != null && monitor != null)
                {
                    var v = new MonitorView { Character = who, Monitor = monitor, Started = started };
                    Monitors.ViewChanged.Run(x => x(v));
                }
            }
            catch (Exception e) { PatchGuard.Failed("MonitorHooks.Event", e); }
        }
    }
}
