/*
 * Keeps a shared list of rectangular trigger regions and polls it to fire enter and leave
 * callbacks. Triggers.Add and AreaTrigger.Remove change the list under its lock. Tick, called with
 * elapsed seconds, checks the list about five times a second. Each trigger remembers in Inside
 * which entities stood in it at the last check, and comparing that set with the current one
 * decides which callbacks fire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using UnderRailWorks.Internal;

namespace UnderRailWorks {
    // A trigger volume: determines when a character stands in a rectangle of tiles in a
    // zone and calls back on the way in and the way out. Zone and area names are matched
    // case-insensitively.
    public sealed class AreaTrigger {
        // Only the player fires a trigger unless this says otherwise
        public bool PlayerOnly { get; set; } = true;
        internal readonly HashSet<object> Inside = new HashSet<object>();
        internal Action<Character> Enter, Leave;

        internal AreaTrigger() { }
        public string Mod { get; internal set; }
        public string Zone { get; internal set; }
        public string Area { get; internal set; }      // null = every area of the zone
        public Rectangle Tiles { get; internal set; }

        public void Remove() { lock (Triggers.All) Triggers.All.Remove(this); }
    }

    public static class Triggers {
        internal static readonly List<AreaTrigger> All = new List<AreaTrigger>();
        static double since;

        // Either callback may be null. An area trigger with only an Enter fires on the way
        // in and nothing on the way out, and one with only a Leave fires on the way out.
        public static AreaTrigger Add(WorksMod mod, string zone, string area, Rectangle tiles,
            Action<Character> entered, Action<Character> left) {
            var t = new AreaTrigger { Mod = mod.Id, Zone = zone, Area = area, Tiles = tiles, Enter = entered, Leave = left };
            lock (All) All.Add(t);
            return t;
        }

        // Does the work a fifth of a second apart.
        internal static void Tick(double seconds) {
            since += seconds;
            if (since < 0.2 || All.Count == 0) return;
            since = 0;
            string zone = World.ZoneId;
            if (zone == null || World.Player == null) return;
            List<AreaTrigger> active;
            lock (All) {
                // Callbacks run on this snapshot outside the lock, so a callback may add or remove
                // triggers without disturbing the loop.
                active = All.Where(t => string.Equals(t.Zone, zone, StringComparison.OrdinalIgnoreCase)).ToList();
                // Triggers of other zones forget their occupants without firing Leave, so coming
                // back to the zone fires Enter again.
                foreach (var t in All) if (t.Inside.Count > 0 && !active.Contains(t)) t.Inside.Clear();
            }
            if (active.Count == 0) return;
            // The whole character list is scanned only when some active trigger accepts
            // non-players; otherwise only the player is checked.
            IList<Character> between = active.Any(t => !t.PlayerOnly) ? (IList<Character>)World.Characters : new List<Character> { World.Player };
            foreach (var t in active) {
                var now = new HashSet<object>();
                foreach (var ch in between) {
                    if (t.PlayerOnly && !ch.IsPlayer) continue;
                    if (t.Area != null && (ch.Area == null || !string.Equals(ch.Area.Name, t.Area, StringComparison.OrdinalIgnoreCase))) continue;
                    var p = ch.Position;
                    // Positions are floored to tile indices, and Rectangle.Contains includes the
                    // left and top edges but not the right and bottom. Tiles at (10, 5) sized 4 by
                    // 2 cover x 10 to 13 and y 5 to 6, so position (13.9, 6.2) falls in tile (13,
                    // 6).
                    if (!t.Tiles.Contains((int)Math.Floor(p.X), (int)Math.Floor(p.Y))) continue;
                    now.Add(ch.Entity);
                    if (!t.Inside.Contains(ch.Entity) && t.Enter != null) Run(t, t.Enter, ch);
                }
                if (t.Leave != null)
                    foreach (var e in t.Inside.Where(e => !now.Contains(e)).ToList()) { var ch = Character.Of((b0b)e); if (ch != null) Run(t, t.Leave, ch); }
                // Inside is replaced even when there is no Leave callback, so Enter fires once per
                // stay rather than on every check.
                t.Inside.Clear();
                foreach (var e in now) t.Inside.Add(e);
            }
        }

        static void Run(AreaTrigger t, Action<Character> a, Character c) {
            // A throwing callback is reported under the trigger's mod and does not stop the
            // remaining triggers.
            try { a(c); } catch (Exception e) { ModErrors.Report(t.Mod, "trigger", e, true); }
        }
    }
}
