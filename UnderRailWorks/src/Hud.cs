/*
 * Finds the game's own status-screen parts by reflection, places mod displays at one of nine
 * anchors, and keeps anchored displays from overlapping the game's parts and each other. Built and
 * Gone bracket each screen: Current holds it, and the mod-part list and tracked elements are
 * cleared with it, while the asked spots survive, so layout order stays stable across screens.
 * AddPart records each part's wanted spot and runs Flow for its anchor, and FlowTick reruns Flow
 * only when a size or visibility signature changes. Track, Defer and Toggled keep elements hidden
 * while the screen is hidden and then restore the visibility each one last asked for. HudText
 * builds a sized panel from its lines and hands it to AddPart whenever the screen is built or the
 * text changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks
{
    /// <summary>The status screen: where the game's own parts live.</summary>
    public static class Hud
    {
        /// <summary>
        /// Indexed by the HudPart value, so the order here must match that enum: entry n is the
        /// field read for the part whose value is n.
        /// </summary>
        static readonly string[] Fields =
        {
            "m_g", "m_h", "m_i", "m_p", "m_j", "m_k", "m_l", "m_m", "m_n", "m_o", "m_q",
            "m_r", "m_v", "m_u", "w", "x"
        };

        /// <summary>
        /// Each name is looked up first as written and then without its "m_" prefix. An entry stays
        /// null when neither form exists, and Get then returns null for that part instead of
        /// failing.
        /// </summary>
        static readonly FieldInfo[] PartFields = Fields
            .Select(f => typeof(ci3).GetField(f, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?? typeof(ci3).GetField(f.StartsWith("m_") ? f.Substring(2) : f,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            .ToArray();

        // Fires as the body status screen is shown or hidden. The kit applies
        // visibility to hud parts itself; this is for displays the game draws
        // through a renderer rather than through an element of its own.
        public static readonly Hook<Action<HudVisibility>> VisibilityChanged = new Hook<Action<HudVisibility>>("Hud.VisibilityChanged");

        /// <summary>
        /// Set by Built and cleared by Gone. Nearly every member treats null as "no screen" and
        /// does nothing.
        /// </summary>
        internal static ci3 Current;
        static string flowState;
        /// <summary>
        /// The mod displays on the current screen. Entries whose control's ag() has gone null are
        /// pruned lazily, on add, on read and during Flow.
        /// </summary>
        static readonly List<HudModPart> modParts = new List<HudModPart>();
        /// <summary>
        /// Each anchored key's requested spot, in the order the key was first seen. Replacing an
        /// entry keeps its index, which Flow uses as age, and Built does not clear it.
        /// </summary>
        static readonly List<KeyValuePair<string, Point>> asked = new List<KeyValuePair<string, Point>>();
        /// <summary>
        /// Maps each tracked element to the visibility it last asked for, which is kept apart from
        /// what is applied while the screen is hidden.
        /// </summary>
        static readonly Dictionary<UiElement, bool> tracked = new Dictionary<UiElement, bool>();
        /// <summary>
        /// Pixels left between a part and the rectangle it is moved clear of.
        /// </summary>
        const int StackGap = 6;
        /// <summary>
        /// Last obstacle signature written to the log, so the debug line appears only when it
        /// differs.
        /// </summary>
        static string lastObstacles;

        public static readonly Hook<Action<HudPartAdd>> PartAdded = new Hook<Action<HudPartAdd>>("Hud.PartAdded");
        public static readonly Hook<Action<HudBuilt>> Created = new Hook<Action<HudBuilt>>("Hud.Created");
        public static readonly Hook<Action<HudGone>> Destroyed = new Hook<Action<HudGone>>("Hud.Destroyed");

        public static HudAnchor AnchorOf(HudPart part)
        {
            // Any part not listed below falls to BottomLeft.
            switch (part)
            {
                case HudPart.PlayerPortrait:
                case HudPart.TargetPortrait:
                    return HudAnchor.TopLeft;
                case HudPart.SystemBar:
                case HudPart.ZoneSecurity:
                case HudPart.Alert:
                    return HudAnchor.TopRight;
                case HudPart.ActionBar:
                case HudPart.ExperienceBar:
                case HudPart.AmmoBar:
                case HudPart.SpeedIndicator:
                    return HudAnchor.Bottom;
                case HudPart.CombatPanel:
                    return HudAnchor.BottomRight;
                case HudPart.ZoomIndicator:
                    return HudAnchor.Center;
                default:
                    return HudAnchor.BottomLeft;
            }
        }

        /// <summary>
        /// The anchor value is read as a 3x3 grid: column = value % 3 and row = value / 3, where 0
        /// measures from the left or top edge, 2 from the right or bottom edge, and 1 centres. For
        /// a value of 8 on a 1920x1080 root, a 200x50 element with dx 10 and dy 20 lands at x =
        /// 1920-200-10 = 1710 and y = 1080-50-20 = 1010. With no root, the width and height count
        /// as 0.
        /// </summary>
        public static Point At(HudAnchor anchor, UiElement element, int dx, int dy)
        {
            var r = Hud.Root;
            int rw = r == null ? 0 : r.Width;
            int rh = r == null ? 0 : r.Height;
            int col = (int)anchor % 3, row = (int)anchor / 3;
            int x = col == 0 ? dx : col == 2 ? rw - element.Width - dx : (rw - element.Width) / 2 + dx;
            int y = row == 0 ? dy : row == 2 ? rh - element.Height - dy : (rh - element.Height) / 2 + dy;
            return new Point(x, y);
        }

        /// <summary>True while the status screen exists; hud parts only
        /// live as long as it does, so a part added for a screen that isn't
        /// showing would just have nothing to stand on.</summary>
        public static bool Exists
        {
            get { return Current != null; }
        }

        /// <summary>Run the builder once the screen is up, now or next time it
        /// opens. The way to put a display on the status screen without
        /// catching its constructor.</summary>
        public static void WhenReady(WorksMod mod, Action<UiElement> build)
        {
            // Registered before the immediate run, so the builder also runs on every later screen.
            Created.Add(mod, e => build(e.Root));
            var root = Root;
            // Skipped while this mod's id is the one being reloaded. A failing builder is reported
            // to the mod's error record rather than thrown.
            if (root != null && Internal.ModScope.Reloading != mod.Id)
            {
                try { build(root); }
                catch (Exception e) { Internal.ModErrors.Report(mod.Id, "Hud.WhenReady", e, true); }
            }
        }

        public static UiElement Root
        {
            get { return UiElement.Of(Current); }
        }

        public static UiElement Get(HudPart part)
        {
            // Returns null when there is no screen or the field was not found.
            var field = PartFields[(int)part];
            return Current == null || field == null ? null : UiElement.Of(field.GetValue(Current) as euz);
        }

        public static bool Visible
        {
            get { return Current != null && Current.r(); }
            set
            {
                var mi = bpo.GetService<ps>();
                // amj is called only when the screen's state differs from the value asked, so
                // setting the value it already has, or having no service or no screen, does
                // nothing.
                if (mi != null && Current != null && Current.r() != value) mi.amj();
            }
        }

        internal static void Forget(string mod)
        {
            // Works over a copy, so removing from modParts inside the loop is allowed. Each
            // element is also taken off the UI.
            foreach (var part in modParts.Where(p => p.Mod == mod).ToList())
            {
                Ui.Remove(part.Element);
                modParts.Remove(part);
            }
        }

        /// <summary>Add your own display to the status screen at a fixed
        /// position. Use the anchored form unless the game's layout really
        /// won't leave you a free patch of space.</summary>
        public static void AddPart(WorksMod mod, string id, string name, UiElement element, int x, int y)
        {
            AddPart(mod, id, name, element, default(HudAnchor?), x, y);
        }

        /// <summary>Add your own display to the status screen. The anchor
        /// keeps it in the same place on screens of different sizes, and when
        /// two parts want the same place they are re-laid inside the area the
        /// game leaves there instead of landing on top of each other: bars
        /// stack, and a bar beside the game's column avoids it.</summary>
        public static void AddPart(WorksMod mod, string id, string name, UiElement element,
            HudAnchor anchor, int dx, int dy)
        {
            // The offset is turned into an absolute spot once, using the element's size at this
            // moment. That spot is what Flow later tries to keep.
            Internal.ModIds.CheckContentId("HUD part", id);
            var pos = At(anchor, element, dx, dy);
            AddPart(mod, id, name, element, (HudAnchor?)anchor, pos.X, pos.Y);
        }

        static void AddPart(WorksMod mod, string id, string name, UiElement element,
            HudAnchor? anchor, int x, int y)
        {
            // Checked again here because the fixed-position overload reaches this method directly.
            Internal.ModIds.CheckContentId("HUD part", id);
            // Without a screen the call is dropped and nothing is remembered, so the display has
            // to be added again on the next screen, for example from WhenReady.
            if (Current == null || element == null) return;
            var part = new HudModPart
            {
                Id = id, Name = name ?? id, Mod = mod == null ? string.Empty : mod.Id,
                Element = element, DefaultX = x, DefaultY = y, Anchor = anchor
            };
            // A second add with the same mod and id replaces the earlier entry. Entries whose
            // control's ag() is null are pruned at the same time.
            modParts.RemoveAll(p => p.Key == part.Key || p.Element.Control.ag() == null);
            if (anchor.HasValue)
            {
                int at = asked.FindIndex(a => a.Key == part.Key);
                var sk = new KeyValuePair<string, Point>(part.Key, new Point(x, y));
                // Replacing in place keeps the key's original position, and with it its age in
                // Flow's ordering.
                if (at >= 0) asked[at] = sk; else asked.Add(sk);
            }
            Ui.Add(Root, element, x, y);
            // Recorded as where the layout placed it. Flow treats any later difference from the
            // element's real position as a move by hand and leaves the element alone.
            part.AutoX = x;
            part.AutoY = y;
            modParts.Add(part);
            // Run before PartAdded so that handlers see the part already laid out.
            if (anchor.HasValue) Flow(anchor.Value);
            if (PartAdded.Any)
            {
                var ev = new HudPartAdd { Part = part };
                PartAdded.Run(h => h(ev));
            }
            // A part added from a later event — one that finds the screen's
            // layout final — can override a flow that already ran for its
            // anchor during the built event, so flow again after giving the
            // added hooks their say.
            if (anchor.HasValue && PartAdded.Any) Flow(anchor.Value);
        }

        /// <summary>Every display the mods have on the screen.</summary>
        public static IList<HudModPart> ModParts
        {
            get
            {
                // Returns a copy after pruning, so callers cannot change the internal list.
                modParts.RemoveAll(p => p.Element.Control.ag() == null);
                return modParts.ToList();
            }
        }

        /// <summary>The rectangles the game's own visible parts occupy.</summary>
        static List<Rectangle> GameObstacles()
        {
            // Walks every HudPart value and skips parts that are missing, not visible or of empty
            // size. Positions come from Content rather than the control's own size.
            var list = new List<Rectangle>();
            var sb = new System.Text.StringBuilder();
            foreach (HudPart part in Enum.GetValues(typeof(HudPart)))
            {
                var e = Hud.Get(part);
                if (e == null || !e.Visible) continue;
                var c = Hud.Content(e.Control, e.X, e.Y);
                if (c.Width <= 0 || c.Height <= 0) continue;
                list.Add(c);
                sb.Append(part + "=" + c.X + "," + c.Y + " " + c.Width + "x" + c.Height + "; ");
            }
            string s = sb.ToString();
            // Noted whenever the screen's layout changes, never per frame.
            if (s != lastObstacles && Internal.FixSettings.Raw("HudDebug") == "1")
            {
                lastObstacles = s;
                Internal.Log.Write("hud: drawn parts " + (Root == null ? string.Empty : Root.Width + "x" + Root.Height + ": ") + s);
            }
            return list;
        }

        /// <summary>What a control actually takes up. A standard panel in
        /// this game is sized by its children on the layout pass, which runs
        /// after the part is added, so the size the control was created with
        /// is zero for the game's own parts.</summary>
        static Rectangle Content(euz c, int x, int y)
        {
            // Returns the union of the visible children's rectangles, found recursively, with each
            // child's location added to its parent's offset. A control with no children, or with
            // no visible child of positive size, falls back to its own a3() size. For example,
            // children at (10,5) sized 100x20 and at (10,30) sized 80x20 under a parent at (0,0)
            // give (10,5,100,45).
            var kids = c.al();
            if (kids == null || kids.Count == 0) return new Rectangle(x, y, Internal.UnderrailDropdownScroll.W(c.a3()), Internal.UnderrailDropdownScroll.H(c.a3()));
            Rectangle? u = null;
            foreach (var k in kids)
            {
                if (!k.aw()) continue;
                var p = Internal.UnderrailDropdownScroll.LocationOf(k);
                var r = Content(k, x + Internal.UnderrailDropdownScroll.X(p), y + Internal.UnderrailDropdownScroll.Y(p));
                if (r.Width <= 0 || r.Height <= 0) continue;
                u = u == null ? r : Rectangle.Union(u.Value, r);
            }
            return u ?? new Rectangle(x, y, Internal.UnderrailDropdownScroll.W(c.a3()), Internal.UnderrailDropdownScroll.H(c.a3()));
        }

        /// <summary>Lay one anchor's parts out so none of them overlaps
        /// another or the game's own parts at the same anchor.</summary>
        static void Flow(HudAnchor anchor)
        {
            // Oldest first keeps a part where it last was and makes a newer
            // one step over, rather than the two swapping every flow.
            var these = modParts
                .Where(p => p.Anchor == anchor && p.Element.Control.ag() != null)
                .OrderBy(p => asked.FindIndex(a => a.Key == p.Key)).ToList();
            // Without a root, the width and height are 0, and Clear then skips its on-screen test.
            var root = Root;
            int rw = root == null ? 0 : root.Width, rh = root == null ? 0 : root.Height;
            int col = (int)anchor % 3;
            // Parts in the bottom row are moved upward past what they hit, and all others
            // downward.
            bool up = (int)anchor / 3 == 2;
            var obstacles = GameObstacles();
            // Visible parts at other anchors are obstacles as they stand, because they are not
            // moved here.
            foreach (var p in modParts.Where(p =>
                p.Anchor != anchor && p.Element.Control.ag() != null && p.Element.Visible))
                obstacles.Add(new Rectangle(p.Element.X, p.Element.Y, p.Element.Width, p.Element.Height));
            // A part moved earlier this frame has to stay an obstacle to
            // the parts flowed after it, or two of them land together.
            foreach (var p in these)
                if (p.Element.Visible
                    && (p.Element.X != p.AutoX || p.Element.Y != p.AutoY))
                    obstacles.Add(new Rectangle(p.Element.X, p.Element.Y, p.Element.Width, p.Element.Height));
            // Each part placed is added to the obstacles, so later parts in this order step around
            // it.
            foreach (var p in these)
            {
                var element = p.Element;
                bool moved = element.X != p.AutoX || element.Y != p.AutoY;
                // A hidden part takes no room, and one that has been moved by
                // hand has said where it wants to be.
                if (!element.Visible || moved) continue;
                // Every anchored part has an entry in asked, because AddPart writes one before it
                // adds the part, so this finds the original request rather than the last
                // placement.
                var want = asked.FirstOrDefault(k => k.Key == p.Key).Value;
                var wanted = new Rectangle(want.X, want.Y, element.Width, element.Height);
                var free = Clear(wanted, obstacles, up, col, rw, rh);
                if (FlowDebug)
                    Internal.Log.Write("hud flow: " + p.Key + " asked " + want.X + "," + want.Y + " " + element.Width + "x" + element.Height
                        + " -> " + free.X + "," + free.Y + "; taken: " + string.Join(" ", obstacles.Select(q => q.X + "," + q.Y + "," + q.Width + "x" + q.Height).ToArray()));
                if (free.X != element.X || free.Y != element.Y)
                    Ui.Move(element, free.X, free.Y);
                // AutoX and AutoY are updated even when nothing moved, so the next flow does not
                // mistake this placement for a move by hand.
                p.AutoX = free.X;
                p.AutoY = free.Y;
                p.DefaultX = free.X;
                p.DefaultY = free.Y;
                obstacles.Add(free);
            }
        }

        internal static bool FlowDebug;

        /// <summary>First free rectangle for a part: the wanted spot, then
        /// the same distance above or below every rectangle it meets in
        /// turn, then beside.</summary>
        static Rectangle Clear(Rectangle want, List<Rectangle> taken, bool up, int col, int rw, int rh)
        {
            // Tries at most 40 steps. Each step picks the taken rectangle with the largest overlap
            // and proposes spots past it: above or below, left unless in the left column, right
            // unless in the right column. The proposal nearest the current spot wins. For example,
            // want (100,900,200,40) going up against (80,880,300,60) gives above = (100,834), 66
            // away, and right = (386,900), 286 away, so above is chosen.
            var r = want;
            for (int guard = 0; guard < 40; guard++)
            {
                var hit = taken.Where(q => q.Intersects(r)).ToList();
                if (hit.Count == 0) return r;
                var rect = hit.OrderByDescending(q => Rectangle.Intersect(q, r).Width * Rectangle.Intersect(q, r).Height).First();
                var next = new List<Rectangle>();
                var over = r;
                over.Y = up ? rect.Top - StackGap - r.Height : rect.Bottom + StackGap;
                next.Add(over);
                if (col != 0) { var side = r; side.X = rect.Left - StackGap - r.Width; next.Add(side); }
                if (col != 2) { var side = r; side.X = rect.Right + StackGap; next.Add(side); }
                // A bar near the middle of the screen must not run off it
                // when a part is above it.
                var onScreen = next.Where(o => rw <= 0
                    || (o.X >= 0 && o.Right <= rw && o.Y >= 0 && o.Bottom <= rh)).ToList();
                // OrderBy is stable, so on equal distance the above-or-below spot, added first,
                // wins over a side spot.
                var best = onScreen.OrderBy(o => Math.Abs(o.X - r.X) + Math.Abs(o.Y - r.Y)).ToList();
                // When no proposal fits on screen, or a spot is still blocked after 40 steps, the
                // original request is returned even though it overlaps.
                if (best.Count == 0) return want;
                r = best[0];
            }
            return taken.Any(q => q.Intersects(r)) ? want : r;
        }

        internal static void FlowTick()
        {
            // The signature joins each anchored part's key, visibility and size with each game
            // part's visibility and position. It does not include mod parts' positions.
            if (Current == null || modParts.Count == 0) return;
            // Flow again only when an anchored part's size or visibility, or
            // a game part's place or visibility, has changed.
            string state = string.Join("|", modParts.Where(p => p.Anchor.HasValue)
                .Select(p => p.Key + (p.Element.Visible ? "+" : "-") + p.Element.Width + "x" + p.Element.Height).ToArray())
                + "#" + string.Join("|", ((HudPart[])Enum.GetValues(typeof(HudPart))).Select(h =>
                {
                    var e = Hud.Get(h);
                    return e == null ? string.Empty : (e.Visible ? "+" : "-") + e.X + "," + e.Y;
                }).ToArray());
            if (state == flowState) return;
            flowState = state;
            // Only anchors that have a mod part are flowed, each once.
            foreach (HudAnchor a in modParts.Where(p => p.Anchor.HasValue).Select(p => p.Anchor.Value).Distinct().ToList()) Flow(a);
        }

        internal static void Built(ci3 screen)
        {
            // The previous screen's window state is dropped before Current is replaced. Mod parts
            // and tracked elements from the last screen are forgotten, but asked is kept.
            Internal.DeathHooks.NewWorld();
            UiWindows.HudGone();
            Current = screen;
            modParts.Clear();
            tracked.Clear();
        }

        internal static void Gone()
        {
            UiWindows.HudGone();
            Current = null;
            modParts.Clear();
            tracked.Clear();
        }

        /// <summary>True while the screen exists but is hidden.</summary>
        internal static bool Hidden
        {
            get { return Current != null && !Current.r(); }
        }

        /// <summary>Follow an element's own visibility so it hides and
        /// shows with the screen.</summary>
        internal static void Track(UiElement element)
        {
            // A repeat call keeps the visibility first recorded.
            if (tracked.ContainsKey(element)) return;
            // Records the element's current visibility as its wish, then hides it at once if the
            // screen is already hidden.
            tracked[element] = element.Control.aw();
            if (Hidden) element.Control.o(false);
        }

        /// <summary>Note the visibility a tracked element asks for; true when
        /// it has to wait because the screen is hidden.</summary>
        internal static bool Defer(UiElement element, bool visible)
        {
            // Untracked elements return false, so the caller applies their visibility directly.
            if (!tracked.ContainsKey(element)) return false;
            tracked[element] = visible;
            // The wish is stored either way. A true result means the caller must not show the
            // element now, and Toggled applies the wish later.
            return Hidden;
        }

        internal static void Toggled(bool shown)
        {
            foreach (var element in tracked.Keys.ToList())
            {
                // Elements whose control's ag() is null are dropped from tracking instead of being
                // set.
                if (element.Control.ag() == null)
                {
                    tracked.Remove(element);
                    continue;
                }
                // Hiding the screen hides everything tracked. Showing it restores only the
                // elements whose last wish was visible.
                element.Control.o(shown && tracked[element]);
            }
            if (VisibilityChanged.Any)
            {
                var ev = new HudVisibility { Visible = shown };
                VisibilityChanged.Run(h => h(ev));
            }
        }
    }

    /// <summary>A display a mod added to the status screen.</summary>
    public sealed class HudModPart
    {
        /// <summary>
        /// Where Flow last put the part, compared against its real position to detect a move by
        /// hand.
        /// </summary>
        internal int AutoX, AutoY;
        internal HudModPart() {}

        /// <summary>The caller's own name for it.</summary>
        public string Id { get; internal set; }
        /// <summary>The name shown for it.</summary>
        public string Name { get; internal set; }
        /// <summary>The id of the mod that added it.</summary>
        public string Mod { get; internal set; }
        /// <summary>Mod and id together, so two mods may both call one "Time".</summary>
        public string Key { get { return Mod + "/" + Id; } }
        /// <summary>
        /// Replaced by any later add with the same key.
        /// </summary>
        public UiElement Element { get; internal set; }
        /// <summary>Where it was put, or where the layout last placed it.</summary>
        public int DefaultX { get; internal set; }
        public int DefaultY { get; internal set; }
        /// <summary>The anchor it was added at, or null for a fixed spot.</summary>
        public HudAnchor? Anchor { get; internal set; }
    }

    /// <summary>Text for <see cref="HudText" />: a line each, in one colour or
    /// another.</summary>
    public sealed class HudLines
    {
        /// <summary>
        /// Lines in the order they were added, each with its colour. Null text is skipped, and each
        /// Add returns this list so calls can be chained.
        /// </summary>
        internal readonly List<KeyValuePair<string, Color>> Items = new List<KeyValuePair<string, Color>>();

        /// <summary>A plain line, in the colour the status screen uses.</summary>
        public static readonly Color Body = new Color(215, 215, 205);

        public HudLines Add(string text) { return Add(text, Body); }
        public HudLines Add(string text, Color color) { if (text != null) Items.Add(new KeyValuePair<string, Color>(text, color)); return this; }
        public int Count { get { return Items.Count; } }
    }

    /// <summary>
    /// A text box on the status screen, kept pinned at an anchor. It is put
    /// down once, and from then on the hud keeps it there and out of the way
    /// of the screen's own parts: there is no coordinate to work out, and
    /// putting two of these in the same place does not stack them on top of
    /// each other.
    /// </summary>
    public sealed class HudText
    {
        readonly WorksMod mod;
        readonly string id, name;
        readonly HudAnchor anchor;
        readonly int dx, dy;
        /// <summary>
        /// The panel currently on the screen, or null when nothing is shown or the screen has gone.
        /// </summary>
        UiPanel panel;
        /// <summary>
        /// Signature of what the panel shows, so repeated Show calls with the same text do not
        /// rebuild it.
        /// </summary>
        string shown;
        /// <summary>
        /// The last lines asked for, kept even while no screen exists so that Created can show
        /// them.
        /// </summary>
        HudLines last;

        HudText(WorksMod mod, string id, string name, HudAnchor anchor, int dx, int dy)
        {
            this.mod = mod; this.id = id; this.name = name; this.anchor = anchor; this.dx = dx; this.dy = dy;
        }

        public int MinWidth { get; set; }
        public Color Background { get; set; }
        public Color? Border { get; set; }

        /// <summary>The height of one line of text.</summary>
        internal static int LineHeight { get { return Ui.LineHeight; } }

        public static HudText Add(WorksMod mod, string id, string name, HudAnchor anchor, int dx, int dy)
        {
            Internal.ModIds.CheckContentId("HUD part", id);
            // The default minimum width is 160 before Ui.S scaling, on a near-black background at
            // 80% strength.
            var t = new HudText(mod, id, name, anchor, dx, dy) { MinWidth = 160, Background = new Color(8, 8, 8) * 0.8f };
            Hud.Created.Add(mod, root =>
            {
                // A new window, a new panel: the last one is gone.
                t.panel = null; t.shown = null;
                // The signature is reset first so that Show cannot skip the rebuild as unchanged.
                if (t.last != null) t.Show(t.last);
            });
            // The screen, and the panel on it, are gone.
            Hud.Destroyed.Add(mod, g => { t.panel = null; t.shown = null; });
            return t;
        }

        /// <summary>
        /// False while no screen exists, even when text is waiting in last.
        /// </summary>
        public bool Visible { get { return panel != null; } }

        /// <summary>Put text in the box, or take the box away with null. The
        /// hud sizes the box to fit without making it wait for the next frame.</summary>
        public void Show(HudLines lines)
        {
            // Stored before the screen check, so text set while no screen exists appears when one
            // is built.
            last = lines;
            if (!Hud.Exists) return;
            var items = lines == null ? new List<KeyValuePair<string, Color>>() : lines.Items;
            // A control character separates each line's text from its packed colour, so a change
            // to either one changes the key.
            string key = string.Join("\n", items.Select(l => l.Key + "\u0001" + l.Value.PackedValue).ToArray());
            if (key == shown) return;
            shown = key;
            // The old panel is always removed before a new one is built. An empty or null list
            // ends here with no box.
            if (panel != null) Ui.Remove(panel);
            panel = null;
            if (items.Count == 0) return;

            // Sized before placing, because where an anchor puts a part
            // depends on the part's size.
            int width = Math.Max(Ui.S(MinWidth), items.Max(l => Ui.TextWidth(l.Key)) + 24);
            // The height is 10 pixels of padding plus one LineHeight per line; for example, 3
            // lines at 16 give 58. Labels sit 8 pixels in and 4 down, each 16 pixels narrower than
            // the box.
            int height = 10 + items.Count * LineHeight;
            panel = Ui.Panel(width, height);
            panel.Background = Background;
            if (Border.HasValue) panel.Border = Border.Value;
            for (int i = 0; i < items.Count; i++)
            {
                var label = Ui.Label(items[i].Key, width - 16);
                Ui.SetColor(label, items[i].Value);
                Ui.Add(panel, label, 8, 4 + i * LineHeight);
            }
            // Going through the anchored AddPart means the panel keeps its key, mod plus id, so
            // each rebuild replaces the previous entry and is flowed again.
            Hud.AddPart(mod, id, name, panel, anchor, dx, dy);
        }

        public void Hide() { Show(null); }
    }

    /// <summary>One of the game's own windows.</summary>
    public sealed class OpenWindow
    {
        internal OpenWindow() {}

        public Window Kind { get; internal set; }

        public UiElement Element { get; internal set; }

        /// <summary>How tall its title bar is.</summary>
        public int TitleHeight { get; internal set; }

        public bool StaysOpen
        {
            // The window counts as kept when its control is present in Kept; the value stored with
            // it is unused.
            get { object _; return WindowSideHooks.Kept.TryGetValue(Element.Control, out _); }
            set
            {
                // Removing first means that setting true twice does not add the same control
                // twice, and setting false on a window that is not kept does nothing.
                WindowSideHooks.Kept.Remove(Element.Control);
                if (value) WindowSideHooks.Kept.Add(Element.Control, null);
            }
        }
    }
}
