/*
 * Totals how long hook handlers take, per mod and hook, over a set span of game time, then logs
 * and prints the results and switches itself off. Start clears the totals, records starting
 * figures for allocation and garbage collection, and sets On. Hooks then call Add for each timed
 * handler, and Tick adds up game time until the span is over. Rates are figures per second of that
 * game time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnderRailWorks.Internal;

namespace UnderRailWorks.Internal
{
    /// <summary>While on, times each hook handler run by mod and hook; after the given game time it logs the totals, allocation and garbage collections, and switches itself off.</summary>
    internal static class Profiler
    {
        // GC.GetTotalAllocatedBytes where the runtime has it; otherwise allocation is logged as 0.
        static readonly MethodInfo TotalAllocated = typeof(GC).GetMethod("GetTotalAllocatedBytes", new Type[] { typeof(bool) });
        /// <summary>
        /// Checked by hooks before taking a timestamp, so when off they pay for nothing but this
        /// read.
        /// </summary>
        internal static bool On;
        // On for this many seconds of game time, then logged and off
        static double until;

        /// <summary>
        /// Game seconds summed by Tick since Start; the logged rates divide by it.
        /// </summary>
        static double elapsed;

        // "mod|hook" → ticks, calls
        static readonly Dictionary<string, long[]> totals = new Dictionary<string, long[]>();
        /// <summary>
        /// These starting figures are subtracted at the end, so the log shows only what happened
        /// during the span.
        /// </summary>
        static long allocStart;
        static int gc0Start, gc1Start, gc2Start;
        /// <summary>
        /// Each value is a two-slot array: slot 0 sums the Stopwatch ticks and slot 1 counts the
        /// calls.
        /// </summary>
        internal static void Add(string mod, string hook, long ticks)
        {
            long[] t;
            string key = mod + "|" + hook;
            if (!totals.TryGetValue(key, out t)) totals[key] = t = new long[2];
            t[0] += ticks; t[1]++;
        }

        static long Allocated() => TotalAllocated == null ? 0L : (long)TotalAllocated.Invoke(null, new object[] { false });

        /// <summary>
        /// Calling it again while a span is running starts a new span from zero.
        /// </summary>
        internal static void Start(double seconds)
        {
            totals.Clear();
            elapsed = 0.0;
            until = seconds;
            On = true;
            allocStart = Allocated();
            gc0Start = GC.CollectionCount(0); gc1Start = GC.CollectionCount(1); gc2Start = GC.CollectionCount(2);
        }

        internal static void Tick(double seconds)
        {
            if (!On) return;

            elapsed += seconds;
            // Nothing is logged before the span is over; On is then cleared first, so later ticks
            // return at once.
            if (elapsed < until) return;

            On = false;

            double freq = Stopwatch.Frequency;
            // Example: 3,000,000 ticks at a frequency of 10,000,000 is 300 ms; over 10 s of game
            // time that is 30.00 ms/s. Only the 15 heaviest mod and hook pairs get a row.
            List<string> rows = totals.OrderByDescending(kv => kv.Value[0]).Take(15)
                .Select(kv => kv.Key.Replace("|", ": ") + "  " + (kv.Value[0] * 1000.0 / freq / Math.Max(0.001, elapsed)).ToString("0.00", CultureInfo.InvariantCulture) + " ms/s, " + kv.Value[1] + " calls").ToList();
            // Sums every hook of a mod. The 0.001 floor keeps a span of zero length from dividing
            // by zero.
            List<string> byMod = totals.GroupBy(kv => kv.Key.Split('|')[0]).Select(g => new { Mod = g.Key, Ms = g.Sum(kv => kv.Value[0]) * 1000.0 / freq / Math.Max(0.001, elapsed) })
                .OrderByDescending(x => x.Ms).Select(x => x.Mod + " " + x.Ms.ToString("0.00", CultureInfo.InvariantCulture) + " ms/s").ToList();
            Log.Always("perf: " + elapsed.ToString("0.0", CultureInfo.InvariantCulture) + " s of game; by mod: " + string.Join(", ", byMod));
            // Process-wide, so it includes allocation not made by mods; without
            // GetTotalAllocatedBytes both figures are 0 and it logs 0.0.
            Log.Always("perf: allocated " + ((Allocated() - allocStart) / (1024.0 * 1024.0) / Math.Max(0.001, elapsed)).ToString("0.0", CultureInfo.InvariantCulture)
                + " MB/s (whole process), collections gen0 " + (GC.CollectionCount(0) - gc0Start) + ", gen1 " + (GC.CollectionCount(1) - gc1Start) + ", gen2 " + (GC.CollectionCount(2) - gc2Start));

            foreach (string row in rows) Log.Always("perf:   " + row);

            Commands.Print("works.perf: " + string.Join("; ", byMod));
        }
    }
}
