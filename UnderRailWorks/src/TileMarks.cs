/*
 * Keeps per-mod sets of tile colours and draws them on the map as diamond marks. Each TileMarks
 * joins a static list, and DrawOn reads an array snapshot of that list on every drawn tile. The
 * static constructor hooks DrawOn first into WorldDraw.TileExtrasDrawn and registers an Owner, so
 * Forget drops the sets of a departing mod. Every edit swaps in a whole new dictionary, which lets
 * drawing read without locks. Draw builds two shared white textures on first use, sized from the
 * game's half tile size, and tints them with each mark's colour.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using UnderRailWorks;
using UnderRailWorks.Internal;
using Rendering = global::a7m;
using HalfSize = global::esj;

namespace UnderRailWorks
{
    /// <summary>
    /// tiles marked in colour, drawn with everything else on the map.
    /// Add one when a mod wants tiles circled, shaded or kept in mind: a zone, a
    /// track of what it touched, the reach of something it did, the landing of
    /// a throw, a search it is running. Give each thing its own and leave it
    /// marked; take it away with the thing.
    /// </summary>
    public sealed class TileMarks
    {
        /// <summary>
        /// The mod's Id, matched case-insensitively in Forget.
        /// </summary>
        readonly string mod;
        /// <summary>
        /// Never edited in place once assigned; each change assigns a new dictionary.
        /// </summary>
        Dictionary<Point, Color> tiles = new Dictionary<Point, Color>();
        bool shown = true;
        /// <summary>
        /// Changed only under its own lock; snapshot is the copy that readers use.
        /// </summary>
        static readonly List<TileMarks> all = new List<TileMarks>();
        static TileMarks[] snapshot = new TileMarks[0];
        static readonly FieldInfo SizeField = typeof(Rendering).GetField("as", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        static readonly FieldInfo SizeW = typeof(HalfSize).GetField("c"), SizeH = typeof(HalfSize).GetField("d");
        /// <summary>
        /// Cached once the view gives a non-zero width; until then Size reads them again on each
        /// call.
        /// </summary>
        static int halfW, halfH;
        /// <summary>
        /// Shared by all sets and built on the first draw of each style; rebuilt if disposed.
        /// </summary>
        static Texture2D fill, outline;
        /// <summary>
        /// Once a draw fails and sets this, no set draws anything.
        /// </summary>
        static bool broken;

        static TileMarks()
        {
            lock (ModScope.Hooks) { ModScope.Hooks.Add(new Owner()); }
            WorldDraw.TileExtrasDrawn.Add("UnderRailWorks", new Action<TileExtras>(DrawOn), HookOrder.First);
        }

        /// <summary>a set of tile marks owned by the given mod</summary>
        public TileMarks(WorksMod mod)
        {
            if (mod == null) throw new ArgumentNullException("mod");
            this.mod = mod.Id;
            // Published under the lock, so DrawOn sees the new set on its next tile.
            lock (all) { all.Add(this); Publish(); }
        }

        /// <summary>marks a tile</summary>
        public void Set(Point tile, Color color) { Change(d => d[tile] = color); }
        /// <summary>marks several at once</summary>
        public void Set(IEnumerable<Point> tiles, Color color)
        { if (tiles != null) Change(d => { foreach (var t in tiles) d[t] = color; }); }
        /// <summary>the set stops being this and becomes that: the usual drop-and-set</summary>
        public void Replace(IEnumerable<Point> tiles, Color color)
        {
            // Built aside and assigned in one step, so the drawing end never sees a half-filled
            // set; a tile listed twice keeps one entry.
            var d = new Dictionary<Point, Color>();
            if (tiles != null) foreach (var t in tiles) d[t] = color;
            this.tiles = d;
        }
        /// <summary>takes one back out</summary>
        public void Remove(Point tile) { Change(d => d.Remove(tile)); }
        /// <summary>takes every mark out</summary>
        public void Clear() { tiles = new Dictionary<Point, Color>(); }
        /// <summary>how many tiles are marked</summary>
        public int Count { get { return tiles.Count; } }
        /// <summary>is that tile marked</summary>
        public bool Has(Point tile) { return tiles.ContainsKey(tile); }
        /// <summary>
        /// if off, the marks are not drawn but not gone: the set stands.
        /// Clear is what empties a set.
        /// </summary>
        public bool Shown { get { return shown; } set { shown = value; } }
        TileMarkStyle style;
        /// <summary>marked whole or ringed</summary>
        public TileMarkStyle Style { get { return style; } set { style = value; } }

        void Change(Action<Dictionary<Point, Color>> change)
        {
            // Swapped whole: the drawing end reads the current set without a lock,
            // and iterating one that changes under it faults.
            var next = new Dictionary<Point, Color>(tiles);
            // Works on a copy, so every change copies all current marks, and the old dictionary
            // stays intact for any reader still holding it.
            change(next);
            tiles = next;
        }

        /// <summary>
        /// Called under the lock on all; readers get a new array, never one that is being changed.
        /// </summary>
        static void Publish() { snapshot = all.ToArray(); }

        internal static void Forget(string mod)
        {
            // Drops every set of that mod, whatever case its Id arrives in.
            lock (all) { all.RemoveAll(m => string.Equals(m.mod, mod, StringComparison.OrdinalIgnoreCase)); Publish(); }
        }

        internal static bool Size(Rendering view, out int hw, out int hh)
        {
            // A halfW of zero means the size is not read yet; a null view then leaves both at zero
            // and returns false.
            if (halfW == 0 && view != null)
            {
                var s = SizeField.GetValue(view);
                halfW = (int)SizeW.GetValue(s); halfH = (int)SizeH.GetValue(s);
            }
            hw = halfW; hh = halfH;
            return hw > 0 && hh > 0;
        }

        static Texture2D Make(GraphicsDevice device, bool filled, int hw, int hh)
        {
            // Example: half sizes 32 and 16 give a 64 by 32 texture holding one tile's full
            // diamond.
            int w = hw * 2, h = hh * 2;
            var pixels = new Color[w * h];
            // The tile's own diamond.
            float cx = w / 2f, cy = h / 2f;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // d is 0 at the centre and 1 on the diamond's rim; pixels beyond the rim stay
                    // transparent.
                    float d = Math.Abs(x + .5f - cx) / cx + Math.Abs(y + .5f - cy) / cy;
                    if (d > 1f) continue;
                    float edge = (1f - d) * cy;                             // px from the rim, anywhere on it
                    // Pixels within 1.5 of the rim are solid, so both styles share the ring;
                    // inside it the fill is 35% white and the outline empty. With half height 16,
                    // d 0.95 is 0.8 from the rim and solid.
                    float alpha = edge < 1.5f ? 1f : filled ? .35f : 0f;
                    if (alpha > 0f) pixels[y * w + x] = Color.White * alpha;
                }
            var tx = new Texture2D(device, w, h);
            tx.SetData(pixels);
            return tx;
        }

        // Draws every shown set's mark on the tile being drawn.
        static void DrawOn(TileExtras e)
        {
            // Read once into a local, so a set added or removed mid-tile does not change this
            // pass.
            var all = snapshot;
            if (all.Length == 0 || broken) return;
            var at = e.Tile.Location;
            // Sets draw in creation order, so on a shared tile a later set's mark lands over an
            // earlier one's.
            for (int i = 0; i < all.Length; i++)
            {
                var m = all[i];
                Color color;
                if (!m.shown || !m.tiles.TryGetValue(at, out color)) continue;
                Draw(e.View, e.Context, at, color, m.style);
            }
        }

        /// <summary>
        /// a tile marked in colour, by hand. The colour stays your own.
        /// Filled is a tinted floor under it; the outline is the frame.
        /// </summary>
        public static void Draw(WorldView view, DrawContext context, Point tile, Color color,
            TileMarkStyle style = TileMarkStyle.Fill)
        {
            // A drawing that throws turns all marks off until restart.
            if (broken || view.IsNull || context.IsNull) return;
            try
            {
                int hw, hh;
                // Returns quietly while the half tile size is not known.
                if (!Size(view.Game, out hw, out hh)) return;
                var at = view.Game.vq(tile.X, tile.Y, 0);   // the tile's place on screen
                float zoom = WorldViews.Zoom(view.Game);
                var device = DrawContexts.Device(context.Game);
                Texture2D texture;
                if (style == TileMarkStyle.Outline)
                {
                    // Each style's texture is made once with the sizes known then, and every set
                    // reuses it.
                    texture = outline != null && !outline.IsDisposed ? outline : outline = Make(device, false, hw, hh);
                }
                else
                {
                    texture = fill != null && !fill.IsDisposed ? fill : fill = Make(device, true, hw, hh);
                }
                // Drawn at the view's zoom with the texture's top-left at the tile's screen point;
                // color tints the white pixels.
                context.Game.b().w7(texture, at, null, color, 0f, Vector2.Zero, zoom, SpriteEffects.None, 0f);
                WorldDraw.MarksDrawn++;
                if (Passes.InModPicture) WorldDraw.MarksInPicture++;
            }
            catch (Exception e)
            {
                // One failure switches off every set until restart, not only the one that threw.
                broken = true;
                Log.Error("tile marks: " + e.GetType().Name + ": " + e.Message + " (off until restart)");
            }
        }

        sealed class Owner : IModOwned
        {
            /// <summary>
            /// Registered with ModScope.Hooks by the static constructor; passes the mod on to
            /// Forget.
            /// </summary>
            public void RemoveOwner(string mod) { Forget(mod); }
        }
    }
}
