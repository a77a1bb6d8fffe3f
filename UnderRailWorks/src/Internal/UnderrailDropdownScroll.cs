/*
 * Turns an open themed dropdown into a scrolling window over its rows and, when there is more room
 * above, raises it so it opens upwards. Opened receives the opened box and does the following: it
 * measures the room from the box down to Bottom and up to TopLimit, and picks how many rows show.
 * It then moves the box for an upward opening, detaches every row and reattaches only a
 * Visible-long run starting at State.Offset, with a scrollbar beside it. Per-box State sits in a
 * weak table keyed by the box, and Closed takes the bar off and puts a raised box back. Wheel
 * events and the bar's change event both lead to Show, which redraws the run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal
{
    // The themed dropdowns open a flat list of all their rows under the box, often below the window.
    // This caps what you see at what fits and adds a scrollbar.
    public static class UnderrailDropdownScroll
    {
        /// <summary>
        /// Keyed weakly by the box, so a State never keeps a dropped box alive; Opened replaces the
        /// entry on each reopening.
        /// </summary>
        private static readonly ConditionalWeakTable<aw9, State> States = new ConditionalWeakTable<aw9, State>();
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>
        /// Time of the last accepted wheel step in Clock milliseconds, shared by every box;
        /// starting at -1000 lets the first step through.
        /// </summary>
        private static long lastWheel = -1000;
        /// <summary>
        /// Pixels kept clear below the list, left of the rows and right of the bar.
        /// </summary>
        const int Margin = 4;

        internal static readonly PropertyInfo LocationProp = typeof(euz).GetProperty("Location");
        static readonly MethodInfo AbsoluteMethod = typeof(euz).GetMethod("at", Type.EmptyTypes);

        // The size, and what the options are drawn below it; the box's private fields, found by type.
        static readonly FieldInfo ClosedSize = typeof(aw9).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(esj));
        /// <summary>
        /// Like the field above, found with Single, which throws during type initialization if the
        /// box has no private int field or more than one, so every later call into this class fails
        /// too.
        /// </summary>
        static readonly FieldInfo TextOffset = typeof(aw9).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(int));
        static readonly FieldInfo BarSize = typeof(wj).GetField("bm");
        static readonly FieldInfo SizeW = typeof(esj).GetField("c");
        static readonly FieldInfo SizeH = typeof(esj).GetField("d");

        internal static int W(esj s) { return (int)SizeW.GetValue(s); }
        internal static int H(esj s) { return (int)SizeH.GetValue(s); }

        // Adding and removing a control's children, and its child list with the lock that guards it.
        static readonly MethodInfo AddMethod = typeof(euz).GetMethod("aox", new Type[] { typeof(euz) });
        static readonly MethodInfo RemoveMethod = typeof(euz).GetMethod("g", new Type[] { typeof(euz) });
        static readonly FieldInfo Children = typeof(euz).GetField("p", BindingFlags.NonPublic | BindingFlags.Instance);
        static readonly FieldInfo ChildrenLock = typeof(euz).GetField("q", BindingFlags.NonPublic | BindingFlags.Instance);
        // The header row of an open box, drawn over the box - the field among the box's by this type.
        static readonly FieldInfo Header = typeof(aw9).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
            .Single(f => f.FieldType == typeof(dak));
        // Where a box opened upwards stood before it was raised.
        private static readonly ConditionalWeakTable<aw9, object> Raised = new ConditionalWeakTable<aw9, object>();

        internal static void Add(euz parent, euz child) { AddMethod.Invoke(parent, new object[] { child }); }
        internal static void Remove(euz parent, euz child) { RemoveMethod.Invoke(parent, new object[] { child }); }
        /// <summary>
        /// Points are read through their public X and Y fields, whatever type At or Location
        /// returns.
        /// </summary>
        internal static int X(object point) { return (int)point.GetType().GetField("X").GetValue(point); }
        internal static int Y(object point) { return (int)point.GetType().GetField("Y").GetValue(point); }
        static object At(euz c) { return AbsoluteMethod.Invoke(c, null); }
        internal static object LocationOf(euz c) { return LocationProp.GetValue(c, null); }
        /// <summary>
        /// Builds a fresh value of the Location property's own type through its two-int
        /// constructor, so the point type never has to be named here.
        /// </summary>
        internal static void Move(euz c, int x, int y) { LocationProp.SetValue(c, Activator.CreateInstance(LocationProp.PropertyType, new object[] { x, y }), null); }

        // The height of the screen: the root control's, or the adapter's current mode where that is smaller.
        static int ScreenHeight(euz c)
        {
            while (c.ag() != null) c = c.ag();
            // h starts as the height of the control reached by following ag() until it returns
            // null.
            int h = H(c.a3());
            try
            {
                Type adapter = UnderrailDisplayModes.AdapterType;
                object adapterObj = adapter.GetProperty("DefaultAdapter", BindingFlags.Static | BindingFlags.Public).GetValue(null, null);
                object mode = adapter.GetProperty("CurrentDisplayMode").GetValue(adapterObj, null);
                int real = (int)mode.GetType().GetProperty("Height").GetValue(mode, null);
                // The adapter's mode wins when the root has no height or the mode is shorter; e.g.
                // a root height of 1080 and a mode height of 900 give 900.
                if (h <= 0 || real < h) h = real;
            }
            catch { }
            // Any reflection failure in reading the mode is swallowed, leaving the root's height;
            // 720 is used only when neither source gives a positive height.
            return h > 0 ? h : 720;
        }

        // How far down the options can go: the screen's bottom, the bottom of any overlay holding the box,
        // and the top of the nearest visible control of the header's kind below the box in its column.
        static int Bottom(aw9 box)
        {
            int x0 = X(At(box));
            int x1 = x0 + W(((euz)box).a3());
            int y0 = Y(At(box));
            int bottom = ScreenHeight(box);

            // Holds the box and every control it sits in, so the sibling scan never caps the list
            // at the box itself or one of its containers.
            var above = new HashSet<euz>();
            for (euz c = box; c != null; c = c.ag()) above.Add(c);

            for (euz c = ((euz)box).ag(); c != null; c = c.ag())
            {
                // Reaching a cvh or dpg does not end the climb, so the smallest bottom among all
                // such containers wins.
                if (c is cvh || c is dpg) bottom = Math.Min(bottom, Y(At(c)) + H(c.a3()));
                foreach (euz sib in c.al())
                {
                    if (above.Contains(sib) || !(sib is dak) || !sib.aw()) continue;
                    var at = At(sib);
                    int left = X(at);
                    int top = Y(at);
                    // A dak sibling counts only if its top is below the box's top and it overlaps
                    // the box horizontally; e.g. a box at x 100 to 300, y 400, and a dak at x 250,
                    // y 460 cap the bottom at 460.
                    if (top > y0 && left < x1 && left + W(sib.a3()) > x0) bottom = Math.Min(bottom, top);
                }
            }
            return bottom;
        }

        // Replaces the flat list the game opens with a short window onto it, one that scrolls.
        public static void Opened(aw9 box)
        {
            // Outside the Works tab nothing changes unless the resolution fix is on.
            if (!FixSettings.ResolutionFix && !InFixesTab(box)) return;
            try
            {
                // Only zt children are treated as rows; other children are left where they are.
                var rows = box.al().OfType<zt>().ToList();
                if (rows.Count == 0) return;
                ToFront(box);

                esj closed = (esj)ClosedSize.GetValue(box);
                int textOffset = (int)TextOffset.GetValue(box);

                // How many rows fit under the box, and how many fit between it and the ceiling above.
                int step = H(closed) - 2;
                int rowH = H(closed) + 2;
                int bottom = Bottom(box);
                // Example: a closed height of 24 gives step 22 and rowH 26; with box y 500, bottom
                // 720, textOffset 0 and Margin 4, fitsDown is (720 - 500 - 26 - 0 - 4) / 22 = 8.
                // Math.Max(1, step) keeps a closed height of 2 or less from dividing by zero or a
                // negative.
                int fitsDown = (bottom - Y(At(box)) - rowH - textOffset - Margin) / Math.Max(1, step);
                // Measured from the box's bottom edge up to TopLimit; with the same numbers and
                // TopLimit 0 it is (500 + 24 - 0 - 26 - 0 - 4) / 22 = 22.
                int fitsUp = (Y(At(box)) + H(closed) - TopLimit(box) - rowH - textOffset - Margin) / Math.Max(1, step);
                // At least three rows show even when fewer fit, while upFits and upRoom keep the
                // raw counts floored at zero for the comparison below.
                int visible = Math.Max(3, fitsDown);
                int upFits = Math.Max(0, fitsDown);
                int upRoom = Math.Max(0, fitsUp);

                // When the rows do not all fit below and there is more room above, the list opens upwards.
                bool upwards = rows.Count > upFits && upRoom > upFits;
                // With 20 rows, 20 > 8 and 22 > 8, so the list opens upwards with 22 visible; that
                // exceeds the row count, so no bar is added.
                if (upwards) visible = Math.Max(3, upRoom);
                Log.Write(string.Format("dropdown opened: {0} rows, box y {1}, limit y {2}, fits {3}{4}",
                    rows.Count, Y(At(box)), bottom, visible, upwards ? " (upwards)" : ""));
                if (upwards)
                {
                    object closedLoc = LocationProp.GetValue(box, null);
                    // Remove comes before Add because ConditionalWeakTable.Add throws on an
                    // existing key, as when a box is reopened without Closed in between.
                    Raised.Remove(box);
                    Raised.Add(box, closedLoc);
                    // The open height minus the closed height, i.e. textOffset plus the shown rows
                    // times step; with 20 rows, step 22 and textOffset 0 it is 440. The box moves
                    // up 440 and the header is placed 440 lower, back where the closed box stood.
                    int difference = H(closed) + textOffset + Math.Min(rows.Count, visible) * step - H(closed);
                    Move(box, X(closedLoc), Y(closedLoc) - difference);
                    if (Header.GetValue(box) is euz head) Move(head, 0, difference);
                    foreach (zt r in rows)
                    {
                        object loc = LocationProp.GetValue(r, null);
                        // Rows shift up by one closed height, the space the header no longer takes
                        // at the top.
                        Move(r, X(loc), Y(loc) - H(closed));
                    }
                    // Now the top of the first row for the bar and for Show, 2 pixels below the
                    // raised box's top.
                    rowH = 2;
                }
                // Lists that fit keep the game's own rows, touched only by the upward move.
                if (rows.Count <= visible) return;
                wj bar = wj.a();
                // The bar width is a fixed 26 when bar.c() is true, otherwise read from the bm
                // size of the wj instance.
                int barW = bar.c() ? 26 : W((esj)BarSize.GetValue(bar));

                var s = new State
                {
                    Rows = rows,
                    Visible = visible,
                    Top = rowH,
                    Step = step,
                };
                // Starts at the current value, so the list opens where the choice already is.
                int current = rows.FindIndex(r => object.Equals(r.bl(), box.l()));
                // E.g. current 15, visible 8 and 20 rows give 15 - 4 = 11, within the maximum of
                // 12, so rows 11 to 18 show with the choice near the middle.
                s.Offset = Clamp(s, current - visible / 2);

                // An old State means the box's wheel handler is already attached, so only its bar
                // is dropped; a first opening attaches the handler once.
                if (States.TryGetValue(box, out var stale))
                {
                    RemoveBar(box, stale);
                    States.Remove(box);
                }
                else box.t(new EventHandler<b25>((sender, e) => Wheel(box, e)));
                States.Add(box, s);

                foreach (zt r in rows)
                {
                    // Every row is detached here, and Show reattaches only the visible run.
                    Remove(box, r);
                    r.d(new esj(W(r.a3()) - barW, H(((euz)r).a3())));
                    r.t(new EventHandler<b25>((sender, e) => Wheel(box, e)));
                }
                // Closed height plus textOffset plus one step per visible row, e.g. 24 + 0 + 8 *
                // 22 = 200.
                box.d(new esj(W(closed), H(closed) + textOffset + visible * step));

                bdl dialBar = bar.c() ? (bdl)new bdl() : new dg8();
                dialBar.j(true);
                dialBar.b(0);
                // The numbers passed are 0, the highest offset Clamp allows, 1, one less than
                // Visible but at least 1, and the starting offset.
                dialBar.a(rows.Count - visible);
                dialBar.c(1);
                dialBar.d(Math.Max(1, visible - 1));
                dialBar.e(s.Offset);
                // The bar stands at the box's right edge less Margin and its own width, from the
                // first row's top, and is as tall as the visible rows.
                Move(dialBar, W(closed) - Margin - barW, rowH);
                dialBar.d(new esj(barW, visible * step));
                e4z.c(dialBar.d());
                e4z.c(dialBar.e());
                e4z.d(((c5h)dialBar).h());
                // The bar's change event feeds Scrolled, and wheel events on the box, the rows and
                // the bar all go to Wheel for this box.
                dialBar.f(new EventHandler<c1>((sender, e) => Scrolled(box)));
                dialBar.t(new EventHandler<b25>((sender, e) => Wheel(box, e)));

                // Once s.Bar is a child of the box, IsOpen holds and Scrolled and Wheel start
                // acting on this State.
                s.Bar = dialBar;
                Add(box, dialBar);
                Show(box, s);
            }
            catch (Exception e) { Log.Warn("dropdown scroll failed: " + e); }
        }

        // Moves the control to the end of its parent's child list.
        static void ToFront(euz c)
        {
            var parent = c.ag();
            var children = parent == null ? null : Children.GetValue(parent) as List<euz>;
            var locker = parent == null ? null : ChildrenLock.GetValue(parent) as ReaderWriterLock;
            if (children == null || locker == null) return;
            // -1 waits without a timeout for the writer lock on the parent's child list.
            locker.AcquireWriterLock(-1);
            // Only a control already in the list is moved; when Remove returns false nothing is
            // added.
            try { if (children.Remove(c)) children.Add(c); }
            finally { locker.ReleaseWriterLock(); }
        }

        public static void Closed(aw9 box)
        {
            // The rows stay as Show last left them; only the bar goes, and a raised box returns to
            // its stored location.
            if (States.TryGetValue(box, out var s)) RemoveBar(box, s);
            if (Raised.TryGetValue(box, out object loc))
            {
                Raised.Remove(box);
                LocationProp.SetValue(box, loc, null);
                if (Header.GetValue(box) is euz head) Move(head, 0, 0);
            }
        }

        static bool InFixesTab(euz c)
        {
            while (c != null)
            {
                // Matches only a cvh whose ai() is exactly "Works", comparing case-sensitively,
                // anywhere up the ag() chain.
                if (c is cvh && c.ai() == "Works") return true;
                c = c.ag();
            }
            return false;
        }

        // The top of where content can be: the lowest top among the overlays holding the box.
        static int TopLimit(aw9 box)
        {
            int top = 0;
            for (euz c = ((euz)box).ag(); c != null; c = c.ag())
                if (c is cvh || c is dpg) top = Math.Max(top, Y(At(c)));
            return top;
        }

        static void RemoveBar(aw9 box, State s)
        {
            // The ag() check skips a bar already taken off the box, so a second call does nothing.
            if (s.Bar != null && s.Bar.ag() == box) Remove(box, s.Bar);
        }

        static int Clamp(State s, int offset)
        {
            // Keeps the offset within 0 to Rows.Count - Visible; Opened builds a State only with
            // more rows than Visible, so that bound is positive.
            return Math.Max(0, Math.Min(s.Rows.Count - s.Visible, offset));
        }

        static void Show(aw9 box, State s)
        {
            // Every attached row is removed, not just the old run, so none is left behind when the
            // offset jumps.
            foreach (zt r in s.Rows)
                if (((euz)r).ag() == box) Remove(box, r);
            for (int i = 0; i < s.Visible; i++)
            {
                zt r = s.Rows[s.Offset + i];
                // Rows stand Margin from the left and one Step apart from Top, e.g. Top 26 and
                // Step 22 give 26, 48, 70.
                Move(r, Margin, s.Top + s.Step * i);
                Add(box, r);
            }
        }

        static bool IsOpen(aw9 box, State s)
        {
            return s.Bar != null && s.Bar.ag() == box;
        }

        static void Scrolled(aw9 box)
        {
            if (!States.TryGetValue(box, out var s) || !IsOpen(box, s)) return;
            // The bar's value is read back and clamped, and an unchanged offset skips the redraw.
            int offset = Clamp(s, s.Bar.l());
            if (offset == s.Offset) return;
            s.Offset = offset;
            Show(box, s);
        }

        static void Wheel(aw9 box, b25 e)
        {
            // Ignored when e.c() is 0, when the box has no State or when its list is closed.
            if (e.c() == 0 || !States.TryGetValue(box, out var s) || !IsOpen(box, s)) return;
            long now = Clock.ElapsedMilliseconds;
            // Calls within 4 ms of the last accepted one are dropped.
            if (now - lastWheel < 4) return;
            lastWheel = now;
            // One step per call whatever the size of e.c(), a positive value lowering the offset
            // by one. The value goes to the bar through the call Opened seeded it with, and only
            // Scrolled updates s.Offset.
            s.Bar.e(Clamp(s, s.Offset - Math.Sign(e.c())));
        }

        /// <summary>
        /// Per-box scroll data: Top is the first row's y, Step the row spacing, Offset the index
        /// into Rows of the first visible row, and Bar the scrollbar whose being a child of the box
        /// marks the list open.
        /// </summary>
        private sealed class State
        {
            public List<zt> Rows;
            public int Offset, Visible, Top, Step;
            public cs9 Bar;
        }
    }
}
