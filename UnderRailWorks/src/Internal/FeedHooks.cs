/*
 * Turns each line the game adds to a feed into a FeedLine and raises Notify.FeedLineAdded with it.
 * Install puts a Harmony prefix, Adding_, on a96's a(b2h). The prefix reads the b2h's feeds, block
 * flag and text, then pulls rows, runs, run text and pen colour out of private fields. It does
 * this through reflection handles fetched once into static fields. Given is a b2h that simply
 * returns the values it was built with.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
    // The game's own text feeds, the log among them, each a list of lines. The
    // feed service's add is patched: each line added, its rows, runs and
    // colours, is turned into a FeedLine and handed to the mods.
    internal static class FeedHooks
    {
        /// <summary>
        /// This is matched by name and by its single b2h parameter; Type.GetMethod gives null when
        /// nothing matches, and Install checks for that before patching.
        /// </summary>
        internal static readonly MethodInfo Add = typeof(a96).GetMethod("a", PrivateInstance, null, new Type[] { typeof(b2h) }, null);
        internal static readonly ConstructorInfo PenCtor = typeof(d22).GetConstructors().First(c => c.GetParameters().Length == 2);
        internal static readonly ConstructorInfo RunCtor = typeof(bph).GetConstructors().First(c => c.GetParameters().Length == 3 && c.GetParameters()[0].ParameterType == typeof(d22));

        private static readonly FieldInfo Rows = typeof(ecs).GetField("a", PrivateInstance);
        private static readonly FieldInfo Runs = typeof(dl6).GetField("a", PrivateInstance);
        private static readonly FieldInfo Pen = typeof(bph).GetField("a", PrivateInstance);
        private static readonly FieldInfo RunText = typeof(bph).GetField("b", PrivateInstance);
        private static readonly FieldInfo PenColor = typeof(d22).GetField("b", PrivateInstance);

        /// <summary>
        /// The flag is thread-static, so while it is true on a thread, adds made on that thread are
        /// not reported; other threads are unaffected.
        /// </summary>
        [ThreadStatic] internal static bool Adding;
        private static void Adding_(b2h __0)
        {
            // It returns at once when nobody subscribes, so the reflection work is only done when
            // a handler exists; a void prefix never stops the game's own add.
            if (Adding || !Notify.FeedLineAdded.Any || __0 == null) return;
            // Any exception from reflection, casts or a handler is caught and logged as a warning,
            // so the game's add always goes on.
            try
            {
                List<string> feeds = __0.b();
                if (feeds == null || feeds.Count == 0) return;
                ecs text = __0.se();
                List<dl6> rows = text == null ? null : Rows.GetValue(text) as List<dl6>;
                // A line with no feeds or no rows raises nothing.
                if (rows == null || rows.Count == 0) return;
                FeedLine line = new FeedLine
                {
                    Feeds = feeds.Where(f => f != null).ToArray(),
                    NewBlock = __0.a()
                };
                foreach (dl6 row in rows)
                {
                    List<bph> runs = Runs.GetValue(row) as List<bph>;
                    List<FeedRun> r = new List<FeedRun>();
                    if (runs != null) foreach (bph run in runs)
                    {
                        object pen = Pen.GetValue(run);
                        // A run with no pen is given white; otherwise the field value is unboxed
                        // straight to Color.
                        r.Add(new FeedRun((string)RunText.GetValue(run), pen == null ? Color.White : (Color)PenColor.GetValue(pen)));
                    }
                    line.Rows.Add(r);
                }
                FeedLineAdd e = new FeedLineAdd { Line = line };
                Notify.FeedLineAdded.Run(h => h(e));
            }
            catch (Exception ex) { Log.Warn("feeds: " + ex.Message); }
        }

        internal sealed class Given : b2h
        {
            private readonly List<string> feeds; private readonly bool block; private readonly ecs text;
            internal Given(List<string> f, bool b, ecs t) { feeds = f; block = b; text = t; }
            public bool a() { return block; } public List<string> b() { return feeds; } public ecs se() { return text; }
        }

        private const BindingFlags PrivateInstance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        internal static void Install(Harmony harmony)
        {
            // With no method found the patch is skipped after one log line, and feed lines simply
            // never arrive.
            if (Add == null) { Log.Write("feeds: the feed service's add wasn't found: no feed lines"); return; }
            harmony.Patch(Add,
                prefix: new HarmonyMethod(typeof(FeedHooks).GetMethod("Adding_", BindingFlags.Static | BindingFlags.NonPublic)));
        }
    }
}
