/*
 * Converts between the game's logical interface grid and window pixels, using the area
 * ScaleRules.Layout computes for the current back buffer size: a scale K plus a Left/Top offset.
 * Layout entry points (Virtual, VirtualWidth/Height, BackgroundSize) shrink sizes into logical
 * units. Drawing entry points (Begin6, Transform, SetScissor) ask Drawing for a Map and scale
 * logical coordinates back to pixels, while GetMouse and GetScissor invert that mapping. The
 * screen size is cached in screenW/screenH, taken from the device once one has been drawn with and
 * otherwise from the first layout call, so callers read it through Area to refresh it. Backgrounds
 * pass through BackgroundSize and then BackgroundPlace, which share a per-thread flag.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace UnderRailWorks.Internal {
    /// <summary>Maps the game's interface, laid out in a logical grid, onto the window at the
    /// interface scale: layout sizes, drawing, scissor rectangles and the mouse. At an identity
    /// scale nothing here changes anything.</summary>
    public static class UiScaleFix {
        /// <summary>The device last drawn with; until the first draw the screen size comes from the
        /// first layout.</summary>
        static GraphicsDevice device;
        /// <summary>
        /// Cached back buffer size. It stays 0 until Virtual or a draw sets it, and Area,
        /// ScreenRect and InScreen treat 0 as unknown.
        /// </summary>
        static int screenW, screenH;
        /// <summary>
        /// One-shot flags for Once, so each mapping path logs a single line per run.
        /// </summary>
        static bool loggedLayout, loggedDrawing, loggedWorld;

        public static float For(int width, int height) { return ScaleRules.Ui(width, height); }

        static ScaleRules.Area Area {
            get {
                // Refreshes the cache from the device on every read, so a window resize is picked
                // up without any separate notification.
                if (device != null) { screenW = device.PresentationParameters.BackBufferWidth; screenH = device.PresentationParameters.BackBufferHeight; }
                // With no size known yet, a K of 1 with zero offsets counts as identity, so
                // callers leave coordinates untouched.
                return screenW > 0 ? ScaleRules.Layout(screenW, screenH) : new ScaleRules.Area { K = 1 };
            }
        }
        /// <summary>
        /// Identity checks only scale and offset; the area's size may still differ from the screen,
        /// which Virtual checks separately.
        /// </summary>
        static bool Identity(ScaleRules.Area a) { return a.K == 1 && a.Left == 0 && a.Top == 0; }

        // ---- Drawing ----------------------------------------------------------

        /// <summary>Whether the current draw is mapped, and its mapping: a screenshot capture and a
        /// world draw are mapped with their own offsets; any other draw only when the scale is not
        /// an identity and it covers the whole back buffer.</summary>
        static bool Drawing(GraphicsDevice g, out Map m) {
            // Remembers the device so later reads of Area and calls to Transform can use its back
            // buffer.
            device = g;
            var a = Area;
            m = new Map { K = a.K, X = a.Left, Y = a.Top };
            Vector2 target; float source;
            if (SaveScreenshot.Capturing(g, out target, out source)) {
                // The capture's source factor scales both K and the shifted offset: with K 2, Left
                // 100, a target at 40 and source 0.5, the map becomes K 1, X 30.
                m = new Map { K = m.K * source, X = (m.X - target.X) * source, Y = (m.Y - target.Y) * source };
                return true;
            }
            if (WorldDraw.Offset(out target)) {
                // A world draw keeps the scale but subtracts its own offset from the area's.
                m = new Map { K = m.K, X = m.X - target.X, Y = m.Y - target.Y };
                return true;
            }
            // At an identity scale, ordinary draws are left unmapped.
            if (Identity(a)) return false;
            // Only a draw whose viewport spans the whole back buffer is mapped, so draws into a
            // smaller viewport keep their own coordinates.
            var v = g.Viewport;
            return v.Width == g.PresentationParameters.BackBufferWidth
                && v.Height == g.PresentationParameters.BackBufferHeight;
        }
        /// <summary>
        /// Scales first, then translates: with K 2, X 100 and Y 0, logical (10,10) lands at pixel
        /// (120,20).
        /// </summary>
        static Matrix ToPixels(Map m) { return Matrix.CreateScale(m.K, m.K, 1) * Matrix.CreateTranslation(m.X, m.Y, 0); }

        /// <summary>The logical size the game lays a page out at for a screen of the given size.</summary>
        public static esj Virtual(esj screen) {
            // Width and height are read through the cached reflection on esj's fields c and d.
            int w = (int)SizeW.GetValue(screen), h = (int)SizeH.GetValue(screen);
            if (device == null) { screenW = w; screenH = h; }   // very early UI, before any draw; never overrides a real one
            var a = ScaleRules.Layout(w, h);
            // Returns the same object when the area is the whole screen at scale 1.
            if (Identity(a) && a.Width == w && a.Height == h) return screen;
            // The logical size is the laid-out pixel area divided by K, so a 1920x1080 area at K
            // 1.5 lays out at 1280x720.
            var vw = (int)Math.Round(a.Width / a.K);
            var vh = (int)Math.Round(a.Height / a.K);
            Once(ref loggedLayout, string.Format("interface: {0}% scale, {1}x{2} area at {3},{4} on {5}x{6}, laid out for {7}x{8}",
                a.K * 100, a.Width, a.Height, a.Left, a.Top, w, h, vw, vh));
            return new esj(vw, vh);
        }

        /// <summary>The logical width or height for a physical one, against the last known screen size.</summary>
        public static int VirtualWidth(int width) {
            // The other dimension comes from the cached screen size, clamped to 1 so layout never
            // sees 0 before a screen is known.
            var a = ScaleRules.Layout(width, Math.Max(1, screenH));
            return (int)Math.Round(a.Width / a.K);
        }
        public static int VirtualHeight(int height) {
            var a = ScaleRules.Layout(Math.Max(1, screenW), height);
            return (int)Math.Round(a.Height / a.K);
        }

        public static void Begin5(SpriteBatch batch, SpriteSortMode sort, BlendState blend, SamplerState sampler,
                DepthStencilState depth, RasterizerState rasterizer) { Begin6(batch, sort, blend, sampler, depth, rasterizer, null); }
        public static void Begin6(SpriteBatch batch, SpriteSortMode sort, BlendState blend, SamplerState sampler,
                DepthStencilState depth, RasterizerState rasterizer, Effect effect) {
            Map m;
            // Unmapped draws begin exactly as asked, with no matrix.
            if (!Drawing(batch.GraphicsDevice, out m)) {
                batch.Begin(sort, blend, sampler, depth, rasterizer, effect);
                return;
            }
            Once(ref loggedDrawing, "interface: drawing mapped");
            // The mapping becomes the batch's transform matrix, so sprites given in logical
            // coordinates land in window pixels.
            batch.Begin(sort, blend, sampler, depth, rasterizer, effect, ToPixels(m));
        }

        static void Once(ref bool done, string line) { if (done) return; done = true; Log.Write(line); }

        // ---- Layout boxes and the cursor --------------------------------------

        /// <summary>The projection with the current draw's mapping applied.</summary>
        public static Matrix Transform(Matrix projection) {
            Map m;
            // Without a device seen from a draw there is nothing to map against, so the projection
            // passes through.
            if (device == null || !Drawing(device, out m)) return projection;
            Once(ref loggedWorld, "interface: world drawing mapped");
            // The mapping is applied before the projection, so positions are scaled and offset in
            // pixel space first.
            return ToPixels(m) * projection;
        }

        /// <summary>The unclipped rect: the whole screen in logical units, at its origin.</summary>
        internal static Rectangle Unclipped() {
            var a = Area;
            // Ceiling keeps the logical rect covering every pixel: a 1366-wide screen at K 1.5
            // gives 911.
            return new Rectangle(0, 0, (int)Math.Ceiling(screenW / a.K), (int)Math.Ceiling(screenH / a.K));
        }

        /// <summary>The current render target's extent, or the back buffer's when none is set.</summary>
        static Rectangle FullTarget(GraphicsDevice g) {
            // Only the first bound target is checked; if it is not a Texture2D, the back buffer's
            // extent is used.
            var binds = g.GetRenderTargets();
            var t = 0 < binds.Length ? binds[0].RenderTarget as Texture2D : null;
            return t != null ? new Rectangle(0, 0, t.Width, t.Height)
                : new Rectangle(0, 0, g.PresentationParameters.BackBufferWidth, g.PresentationParameters.BackBufferHeight);
        }

        public static void SetScissor(GraphicsDevice g, Rectangle r) {
            Map m;
            if (Drawing(g, out m)) {
                var full = FullTarget(g);
                // A scissor equal to the logical whole screen means no clipping, so it becomes the
                // full target instead of a scaled rect that rounding could shrink.
                if (r == Unclipped()) r = full; else {
                    // Near edges are floored and far edges ceiled so the pixel rect never cuts
                    // into the logical one: x 10 and right 21 at K 1.5, X 0 give 15 to 32.
                    int x = (int)Math.Floor(r.X * m.K + m.X), y = (int)Math.Floor(r.Y * m.K + m.Y);
                    r = new Rectangle(x, y, (int)Math.Ceiling(r.Right * m.K + m.X) - x, (int)Math.Ceiling(r.Bottom * m.K + m.Y) - y);
                    r = Rectangle.Intersect(r, full);   // clamped to the target
                }
            }
            // Unmapped draws set the rectangle unchanged.
            g.ScissorRectangle = r;
        }

        /// <summary>The scissor rectangle back in logical coordinates.</summary>
        public static Rectangle GetScissor(GraphicsDevice g) {
            var r = g.ScissorRectangle;
            Map m;
            if (!Drawing(g, out m)) return r;
            // Mirrors SetScissor: the full target reads back as the logical whole screen, so
            // saving and restoring a scissor round-trips.
            if (r == FullTarget(g)) return Unclipped();
            // Removes the offset before dividing by K, again flooring near edges and ceiling far
            // ones, so the logical rect encloses the pixel one.
            int x = (int)Math.Floor((r.X - m.X) / m.K), y = (int)Math.Floor((r.Y - m.Y) / m.K);
            return new Rectangle(x, y, (int)Math.Ceiling((r.Right - m.X) / m.K) - x, (int)Math.Ceiling((r.Bottom - m.Y) / m.K) - y);
        }

        /// <summary>The real window's size (never the projection target).</summary>
        public static int ScreenWidth { get { var a = Area; return screenW; } }
        /// <summary>
        /// Reading Area is what refreshes screenW and screenH from the device before they are
        /// returned.
        /// </summary>
        public static int ScreenHeight { get { var a = Area; return screenH; } }

        /// <summary>The window's draw pixels per logical unit.</summary>
        public static float Scale { get { return Area.K; } }

        /// <summary>
        /// Uses the same floor/ceiling rule as SetScissor, but against the layout area alone,
        /// without the screenshot or world offsets that Drawing adds.
        /// </summary>
        public static Rectangle ToPixels(Rectangle r) {
            var a = Area;
            if (Identity(a)) return r;
            int l = (int)Math.Floor(r.X * a.K) + a.Left, t = (int)Math.Floor(r.Y * a.K) + a.Top;
            return new Rectangle(l, t, (int)Math.Ceiling(r.Right * a.K) + a.Left - l, (int)Math.Ceiling(r.Bottom * a.K) + a.Top - t);
        }
        public static Point ToScreen(Point p) {
            var a = Area;
            // A point is rounded rather than floored, since it has no extent to cover.
            return Identity(a) ? p : new Point((int)Math.Round(p.X * a.K) + a.Left, (int)Math.Round(p.Y * a.K) + a.Top);
        }

        /// <summary>The mouse state in logical coordinates.</summary>
        public static MouseState GetMouse() {
            var m = Mouse.GetState();
            var a = Area;
            if (Identity(a)) return m;
            // Floors after removing the offset, so a cursor in the left margin gives a negative x;
            // the wheel and buttons pass through unchanged.
            return new MouseState((int)Math.Floor((m.X - a.Left) / a.K), (int)Math.Floor((m.Y - a.Top) / a.K),
                m.ScrollWheelValue, m.LeftButton, m.MiddleButton, m.RightButton, m.XButton1, m.XButton2);
        }

        /// <summary>The window's top-left corner in logical coordinates: the negative of the laid-out
        /// area's offset.</summary>
        static Point WorldOrigin {
            // With Left 160 and K 2 the origin is -80, so logical x 0 sits 80 units in from the
            // window's left edge.
            get { var a = Area; return new Point(-(int)Math.Round(a.Left / a.K), -(int)Math.Round(a.Top / a.K)); }
        }
        /// <summary>Stretches the world view over the whole window when the laid-out area does not
        /// cover it.</summary>
        public static void FullScreen(euz world) {
            // The call to a2x.c always runs first; the resize below happens only when the area
            // leaves margins.
            a2x.c(world);
            var a = Area;
            if (a.Width == screenW && a.Height == screenH) return;
            // Places the view at the window's logical top-left and sizes it to the whole window in
            // logical units, covering the margins.
            SetLocation(world, WorldOrigin);
            world.d(new esj((int)Math.Ceiling(screenW / a.K), (int)Math.Ceiling(screenH / a.K)));
        }
        public static Rectangle ScreenRect() {
            var a = Area;
            var o = WorldOrigin;
            // Returns a zero-size rect while no screen size is known.
            return 0 < screenW
                ? new Rectangle(o.X, o.Y, (int)Math.Ceiling(screenW / a.K), (int)Math.Ceiling(screenH / a.K)) : new Rectangle(0, 0, 0, 0);
        }

        /// <summary>A rect covering exactly the laid-out area is widened to the whole window.</summary>
        public static Rectangle DimRect(Rectangle r) {
            var a = Area;
            // Compared against the rounded logical area size, the same figure Virtual produces.
            return r.X == 0 && r.Y == 0 && r.Width == (int)Math.Round(a.Width / a.K) && r.Height == (int)Math.Round(a.Height / a.K)
                ? ScreenRect() : r;
        }
        /// <summary>
        /// Per-thread hand-off from BackgroundSize to the next BackgroundPlace on the same thread.
        /// </summary>
        [ThreadStatic]
        static bool backgroundFull;
        /// <summary>A background requested at exactly the laid-out area's size is stretched over the
        /// whole window, and the background placed next is marked as full.</summary>
        public static esj BackgroundSize(esj requested) {
            // Cleared first, so an early return never leaves a stale mark from an earlier request.
            backgroundFull = false;
            var a = Area;
            // There is nothing to stretch while the size is unknown or the area already fills the
            // window.
            if (screenW <= 0 || (a.Width == screenW && a.Height == screenH)) return requested;
            int w = (int)SizeW.GetValue(requested), h = (int)SizeH.GetValue(requested);
            if (w != (int)Math.Round(a.Width / a.K) || h != (int)Math.Round(a.Height / a.K)) return requested;
            backgroundFull = true;
            return new esj((int)Math.Ceiling(screenW / a.K), (int)Math.Ceiling(screenH / a.K));
        }
        /// <summary>Records a placed background: whether it is stretched over the window and, with
        /// BackgroundFit on, its art's size, with its crop cleared.</summary>
        public static bg1 BackgroundPlace(bg1 background) {
            if (background == null) return null;
            // The flag is consumed here, so it applies only to this one background.
            var backing = new Background { Full = backgroundFull };
            backgroundFull = false;
            if (FixSettings.BackgroundFit) {
                var cache = bpo.GetService<cne>();
                var texture = BgResource.GetValue(background) as string;
                // The art is looked up by the background's resource name; a missing service, name
                // or texture leaves the crop alone.
                var art = cache == null || texture == null ? null : cache.GetResource<Texture2D>(texture);
                if (art != null && 0 < art.Width && 0 < art.Height) {
                    backing.ArtW = art.Width;
                    backing.ArtH = art.Height;
                    BgCrop.SetValue(background, null);
                }
            }
            // Only backgrounds with something recorded are stored, and the weak table does not
            // keep them alive.
            if (backing.Full || backing.ArtW != 0) backgrounds.Add(background, backing);
            return background;
        }

        /// <summary>
        /// Reflection on esj's fields c and d, used as width and height throughout this class.
        /// </summary>
        static readonly FieldInfo SizeW = typeof(esj).GetField("c");
        static readonly FieldInfo SizeH = typeof(esj).GetField("d");
        static readonly ConditionalWeakTable<bg1, Background> backgrounds = new ConditionalWeakTable<bg1, Background>();
        /// <summary>The rectangle a recorded background is drawn in: the whole window when it was
        /// stretched over it, and with BackgroundFit the whole art as large as fits, centred and
        /// never stretched. A 1600x900 art in a 1280x1024 rect is drawn 1280x720 at y 152.</summary>
        public static void BackgroundDraw(ref Rectangle r, bg1 background) {
            Background b;
            if (!backgrounds.TryGetValue(background, out b)) return;
            if (b.Full) r = ScreenRect();
            if (b.ArtW == 0) return;
            float k = Math.Min((float)r.Width / b.ArtW, (float)r.Height / b.ArtH);
            int w = (int)Math.Round(b.ArtW * k), h = (int)Math.Round(b.ArtH * k);
            r = new Rectangle(r.X + (r.Width - w) / 2, r.Y + (r.Height - h) / 2, w, h);
        }
        static readonly FieldInfo BgResource = typeof(bg1).GetField("b");
        static readonly FieldInfo BgCrop = typeof(bg1).GetField("d");
        static readonly PropertyInfo LocationProp = typeof(euz).GetProperty("Location");
        sealed class Background {
            public bool Full;
            public int ArtW, ArtH;
        }
        /// <summary>
        /// K is pixels per logical unit; X and Y are the pixel offset added after scaling.
        /// </summary>
        struct Map {
            public float K, X, Y;
        }
        public static Point WorldLocationGet(euz world) {
            // Converts the stored position back to logical by subtracting the window origin, the
            // inverse of WorldLocation.
            var p = (Point)LocationProp.GetValue(world, null);
            var o = WorldOrigin;
            return new Point(p.X - o.X, p.Y - o.Y);
        }
        public static void WorldLocation(euz world, Point p) {
            var o = WorldOrigin;
            // Adds the origin, so with an origin of -80, logical x 0 is stored as -80.
            SetLocation(world, new Point(p.X + o.X, p.Y + o.Y));
        }
        static void SetLocation(euz c, Point p) { LocationProp.SetValue(c, p, null); }

        public static Point FloorOrigin(euz view) { return new Point(0, 0); }

        /// <summary>True when the real cursor is over the window.</summary>
        public static bool InScreen(MouseState m) {
            var a = Area;
            // Maps the logical position to pixels and tests it against the window; with no size
            // known yet, only the lower bounds apply.
            double x = m.X * a.K + a.Left, y = m.Y * a.K + a.Top;
            return 0 <= x && 0 <= y && x < (0 < screenW ? screenW : int.MaxValue) && y < (0 < screenH ? screenH : int.MaxValue);
        }
    }
}
