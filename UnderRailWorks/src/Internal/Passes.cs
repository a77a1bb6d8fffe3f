/*
 * Routes each world frame's drawing among pictures: the binding the world's caller had, per-mod
 * split targets that take the world's draws once begun, and named kept targets that receive
 * copies. Starting resets per-frame state. Carry runs for each layer route, beginning the route's
 * splits, drawing its copies through Into, and then the world's own draw unless the route is
 * hidden. Done lands the splits back down, newest first, and rebinds the world. Render targets
 * stay in kept across frames and are disposed by Forget; the first exception sets broken for the
 * rest of the run.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks.Internal
{
    // A freestanding record of which picture every draw of a frame goes into.
    // The world keeps what its caller had bound, which is the game's own stack. The binding is
    // saved and restored around a split and a copy, so a plain mod that never names a target
    // changes the picture not at all.
    internal static class Passes
    {
        /// <summary>
        /// Registers under the Hooks lock an Owner whose RemoveOwner calls Forget.
        /// </summary>
        static Passes() { lock (ModScope.Hooks) ModScope.Hooks.Add(new Owner()); }
        /// <summary>
        /// Compared with each picture's frame field so that a named picture is cleared only on its
        /// first copy of a frame.
        /// </summary>
        internal static int Frame;
        private static a7m view;            // the current frame's view; null when no world frame is in flight
        private static cp9 context;
        private static bool capture;        // Interface's save pngs
        private static bool broken;         // one exception breaks the routing for the rest of the run, not the draw
        private static bool haveBase;
        private static readonly PassPicture world = new PassPicture();
        private static RenderTargetBinding[] worldTargets;   // the caller's binding (empty = backbuffer)
        private static Viewport worldViewport;
        private static Rectangle worldScissor;

        internal static PassPicture Current = world;          // where draws land now
        private static readonly List<PassPicture> splits = new List<PassPicture>();   // begun this frame, bottom first
        /// <summary>
        /// Keys are "mod/split" for a split and "mod/picture/name" for a named picture.
        /// </summary>
        private static readonly Dictionary<string, PassPicture> kept = new Dictionary<string, PassPicture>();
        private static SpriteBatch batch;
        /// <summary>
        /// Depth of nested Into calls; while it is above zero, InModPicture is true.
        /// </summary>
        private static int copying;

        /// <summary>
        /// Run-wide counters; nothing in this class resets them.
        /// </summary>
        internal static long Hidden;
        internal static long Copies;
        internal static long Splits;
        internal static readonly Dictionary<string, long> HiddenBy = new Dictionary<string, long>();
        internal static readonly Dictionary<string, long> CopiedBy = new Dictionary<string, long>();
        internal static readonly Dictionary<string, long> SplitBy = new Dictionary<string, long>();
        /// <summary>
        /// World batches use the scissor test, so draws are clipped to the saved worldScissor.
        /// </summary>
        static readonly RasterizerState Scissored = new RasterizerState { ScissorTestEnable = true };

        internal static void Forget(string mod)
        {
            // Walks a copy of the keys because removing from kept while enumerating it would
            // throw. The "/" makes mod "Ab" miss "Abc/split", while the case-insensitive match
            // lets "ab" remove "Ab/split".
            foreach (var name in new List<string>(kept.Keys))
                if (name.StartsWith(mod + "/", StringComparison.OrdinalIgnoreCase))
                {
                    // Dispose errors are swallowed so that the entry is still removed.
                    try { if (kept[name].Target != null) kept[name].Target.Dispose(); } catch { }
                    kept.Remove(name);
                }
        }
        private static GraphicsDevice G { get { return DrawContexts.Device(context); } }

        // True while a draw goes anywhere but the world's own picture: inside a copy, or after a split.
        internal static bool InModPicture { get { return copying > 0 || !ReferenceEquals(Current, world); } }

        // Called once a frame, before anything draws: the frame begins with no splits and the
        // world's picture current.
        internal static void Starting(a7m v, cp9 c)
        {
            Frame++;
            view = v;
            context = c;
            splits.Clear();
            Current = world;
            haveBase = false;
            copying = 0;
            // While the save screenshot is being captured, SplitFor returns null and Carry draws
            // unrouted.
            capture = Interface.CapturingSaveScreenshot(G);
        }

        // The world's binding is taken lazily, on the first route that needs it, so a frame in
        // which no hook opts into a picture never reads it.
        private static void Base()
        {
            if (haveBase) return;
            var device = G;
            // An empty array means the world draws to the back buffer.
            worldTargets = device.GetRenderTargets();
            worldViewport = device.Viewport;
            worldScissor = device.ScissorRectangle;
            haveBase = true;
        }

        // The size of the world's first target, or of the back buffer when the world draws
        // straight to it.
        private static Point Size()
        {
            // Only a RenderTarget2D in slot 0 sets the size; any other target falls back to the
            // back buffer's size.
            var back = worldTargets.Length > 0 ? worldTargets[0].RenderTarget as RenderTarget2D : null;
            return back != null ? new Point(back.Width, back.Height) : new Point(G.PresentationParameters.BackBufferWidth, G.PresentationParameters.BackBufferHeight);
        }

        private static RenderTarget2D Sized(RenderTarget2D t, Point size)
        {
            // A target of the right size is reused; otherwise it is disposed and remade.
            // PreserveContents keeps what was drawn when Into switches away and back within a
            // frame.
            if (t != null && !t.IsDisposed && t.Width == size.X && t.Height == size.Y) return t;
            if (t != null) t.Dispose();
            return new RenderTarget2D(G, size.X, size.Y, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
        }

        // ---- bindings and the world drawer ------------------------------------------------

        private static void Bind(PassPicture p)
        {
            var device = G;
            device.Textures[0] = null;        // never sample a target we are about to draw into
            // The world's saved binding is restored as it was; an empty one means the back buffer.
            if (ReferenceEquals(p, world)) { if (worldTargets.Length == 0) device.SetRenderTarget(null); else device.SetRenderTargets(worldTargets); }
            else device.SetRenderTarget(p.Target);
            device.Viewport = worldViewport;
            device.ScissorRectangle = worldScissor;    // the frame's; the landing draws widen it alone
        }

        // Begins a world batch the way the world's own drawer does, with the given blend and depth.
        private static void BeginWorld(BlendState blend, DepthStencilState depth)
        {
            WorldViews.BeginWorldBatch(view, context, SpriteSortMode.Deferred, blend ?? BlendState.AlphaBlend, SamplerState.PointClamp, depth, Scissored);
        }

        // A named picture the world does not go through at all: kept from frame to frame, cleared
        // on its first copy of a frame, and dropped when its mod is forgotten.
        internal static PassPicture Picture(string mod, string name)
        {
            // The same mod and name always return the same instance; for example, "m" and "glow"
            // give the key "m/picture/glow". Its target is sized on its first copy, not here.
            if (mod == null || name == null) throw new ArgumentNullException(mod == null ? "mod" : "name");
            PassPicture p;
            var key = mod + "/picture/" + name;
            if (!kept.TryGetValue(key, out p)) kept[key] = p = new PassPicture { Owner = mod, name = name };
            return p;
        }

        // The split this mod's picture begins at: one already begun this frame, else one the
        // route already holds, else the mod's kept one, added to the route.
        internal static PassPicture SplitFor(LayerRoute route, string mod)
        {
            // Null also outside a frame, because Clear sets view to null after Done.
            if (capture || broken || view == null) return null;
            // One split per mod: the one already begun this frame, then one already on this route.
            foreach (var q in splits) if (q.Owner == mod) return q;
            foreach (var q in route.splits) if (q.Owner == mod) return q;
            PassPicture p;
            var key = mod + "/split";
            if (!kept.TryGetValue(key, out p)) kept[key] = p = new PassPicture { Owner = mod };
            // A provisional Below; Split sets it again to Current when the split actually begins.
            p.Below = route.splits.Count > 0 ? route.splits[route.splits.Count - 1] : Current;
            route.splits.Add(p);
            return p;
        }

        // The route as the hooks left it: its splits in the order begun, then its additional
        // copies, then the world's own draw where it is not hidden.
        internal static void Carry(LayerRoute route, Action draw, Action<string> trace)
        {
            if (capture) { if (!route.hidden) draw(); return; }   // the PNG never changes
            try
            {
                // Splits begin before the copies, so a copy aimed at the new Current needs no
                // rebind.
                foreach (var q in route.splits) { if (!broken) Split(q, trace); }
                for (int i = 0; i < route.copies.Count; i++)
                {
                    var at = route.copies[i];
                    if (broken) break;
                    Copies++;
                    // copiedBy runs parallel to copies by index.
                    Count(CopiedBy, route.copiedBy[i]);
                    if (trace != null) trace("      copied into " + Describe(at.Key) + " for " + route.copiedBy[i] + (at.Value != null && at.Value != BlendState.AlphaBlend ? " (own blend)" : string.Empty));
                    Into(at.Key, at.Value, draw);
                }
            }
            catch (Exception ex) { Broke(ex); }
            if (route.hidden)
            {
                Hidden++;
                foreach (var m in route.hiddenBy) Count(HiddenBy, m);
                if (trace != null) trace("      hidden by " + string.Join(", ", route.hiddenBy.ToArray()));
                return;    // hiding is how a mod "redraws without" a draw: its own pictures stay
            }
            draw();
        }

        private static string Describe(PassPicture p)
        {
            if (ReferenceEquals(p, world)) return "the world's picture";
            if (p.IsSplit) return p.Owner + "'s split" + (ReferenceEquals(p, Current) ? " (current)" : string.Empty);
            return p.Owner + "'s picture \"" + p.name + "\"";
        }

        // Begin a mod's picture: from here on the world's draws go into it, on a cleared target,
        // until the frame lands it on the picture below.
        private static void Split(PassPicture p, Action<string> trace)
        {
            if (splits.Contains(p)) return;    // begun once a frame: beginning again would cut its accumulation
            Base();
            var device = G;
            // Pending sprites must land in the old target before the binding switches.
            EndBatchSafe(context);
            p.Target = Sized(p.Target, Size());
            // Stacking: after splits A then B, B.Below is A and A.Below is the world, so Done
            // lands B on A and then A on the world.
            p.Below = Current;
            splits.Add(p);
            Current = p;
            Bind(p);
            device.Clear(Color.Transparent);    // a distinct picture begins empty
            p.frame = Frame;
            BeginWorld(BlendState.AlphaBlend, DepthStencilState.Default);
            Splits++;
            Count(SplitBy, p.Owner);
            if (trace != null) trace("      split by " + p.Owner + ": the world goes into its picture from here");
        }

        // Draw the route's draw once more into another picture, through the copy's own blend;
        // only the current picture keeps the world's depth test.
        private static void Into(PassPicture p, BlendState blend, Action draw)
        {
            Base();
            var device = G;
            // A copy into the current picture draws where the route already draws, so it needs no
            // rebind.
            var own = ReferenceEquals(p, Current);
            EndBatchSafe(context);   // the world's batch (or the previous copy's) draws before any target switch
            if (!own)
            {
                // Only named pictures are sized here; splits were sized in Split, and the world's
                // target is not ours.
                if (!ReferenceEquals(p, world) && !p.IsSplit) p.Target = Sized(p.Target, Size());
                Bind(p);
                // Only named pictures are cleared on their first copy of the frame; the world is
                // never cleared here, and a split was cleared when it began.
                if (p.frame != Frame) { if (!ReferenceEquals(p, world) && !p.IsSplit) device.Clear(Color.Transparent); p.frame = Frame; }
            }
            BeginWorld(blend, own ? DepthStencilState.Default : DepthStencilState.None);
            copying++;
            try { draw(); }
            finally
            {
                copying--;
                EndBatchSafe(context);    // the copied draws land in their own picture
                // Rebinding Current also restores the saved viewport and scissor.
                if (!own) Bind(Current);  // back to the picture this route is drawing into
                BeginWorld(BlendState.AlphaBlend, DepthStencilState.Default);   // the world's next draw
            }
        }

        // After the landing draw: every split lands on the picture below it, the last begun
        // first, alpha blended. Nothing re-runs. A frame without splits has nothing to land.
        internal static void Done()
        {
            // Even without splits, Clear still ends the frame so that SplitFor returns null until
            // the next Starting.
            if (splits.Count == 0 || view == null) { Clear(); return; }
            var device = G;
            try
            {
                // a sprite batch of its own, remade when the device changes
                if (batch == null || batch.IsDisposed || batch.GraphicsDevice != device)
                    batch = new SpriteBatch(device);
                // Newest first, so a split is already holding any later split landed on it before
                // it lands on its own Below.
                for (int i = splits.Count - 1; i >= 0; i--)
                {
                    var p = splits[i];
                    Bind(p.Below);
                    // The landing draw uses the full viewport as its scissor instead of the
                    // world's.
                    device.ScissorRectangle = new Rectangle(0, 0, worldViewport.Width, worldViewport.Height);
                    // a 1:1 copy of the split's picture onto the one below it
                    batch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, RasterizerState.CullNone);
                    // Drawn at the origin at full size and white tint, one pixel to one pixel.
                    batch.Draw(p.Target, Vector2.Zero, Color.White);
                    batch.End();
                }
            }
            catch (Exception ex) { try { batch.End(); } catch { } Broke(ex); }
            finally { try { Bind(world); } catch { } Clear(); }
        }

        /// <summary>
        /// With view null, SplitFor refuses splits until the next Starting.
        /// </summary>
        private static void Clear()
        {
            splits.Clear();
            Current = world;
            view = null;
            context = null;
        }

        // Any failure in the routing ends it for the rest of the run: from then on every layer
        // goes only into the world's picture.
        private static void Broke(Exception ex)
        {
            // Never reset here, so routing stays off until restart.
            broken = true;
            Log.Error("world pass routing: " + ex.GetType().Name + ": " + ex.Message + " (layers go only into the world's picture until restart)");
            try { EndBatchSafe(context); } catch { }
            // Without a saved base nothing was ever rebound, and there is no binding to restore.
            try { if (haveBase) Bind(world); } catch { }
            // Restarts a world batch so the world's drawer still has one open for its next draws.
            try { BeginWorld(BlendState.AlphaBlend, DepthStencilState.Default); } catch { }
            Current = world;
        }

        /// <summary>
        /// Wraps DrawContexts.EndBatch as an extension on cp9.
        /// </summary>
        private static void EndBatchSafe(this cp9 c) { DrawContexts.EndBatch(c); }

        internal static void Count(Dictionary<string, long> d, string mod)
        {
            if (mod == null) return;
            // A missing key starts from 0 because TryGetValue leaves n at 0.
            long n; d.TryGetValue(mod, out n); d[mod] = n + 1;
        }

        private sealed class Owner : IModOwned
        {
            public void RemoveOwner(string mod) { Forget(mod); }
        }
    }
}
