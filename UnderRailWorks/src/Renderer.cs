/*
 * Redirects the world frame into an offscreen target so that registered handlers can resample it
 * before it reaches its real destination. Starting records the bound targets and viewport, picks a
 * size from the bound destination or the back buffer, and binds a cleared target for the world to
 * draw into. Done runs each handler in turn, alternating between two targets, and then restores
 * the saved bindings and copies the viewport's area of the last result back. One WorldPicture and
 * all targets live in static state reused across frames. Done does nothing unless Starting
 * succeeded in the same frame, and any failure outside a handler turns the feature off until
 * restart.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks {
  // Image post-processing. The world is drawn into an offscreen target instead
  // of the screen, so a handler can sample that image and draw the result back -
  // wavy distortion, desaturation, a wipe, a zoom. None of that is possible by
  // drawing on top. Zero cost until at least one handler is registered.
  /// <summary>
  /// What a handler receives and draws with.
  /// </summary>
  public sealed class WorldPicture {
    /// <summary>
    /// Pixel offset subtracted before scaling. Starting takes it from the save-screenshot capture,
    /// and it is zero otherwise.
    /// </summary>
    internal Vector2 From;
    /// <summary>
    /// Multiplier applied after the offset. It is 1 outside a save-screenshot capture.
    /// </summary>
    internal float Scale = 1f;

    /// <summary>
    /// Only PostProcess creates one, and it reuses that single instance every frame, so its
    /// properties change between frames and between handler passes.
    /// </summary>
    internal WorldPicture() { }

    /// <summary>
    /// The world as drawn so far, this frame.
    /// </summary>
    public Texture2D Input { get; internal set; }

    /// <summary>
    /// Where to draw it back.
    /// </summary>
    public RenderTarget2D Output { get; internal set; }

    /// <summary>
    /// The graphics device, for drawing with raw filters.
    /// </summary>
    public GraphicsDevice Device { get; internal set; }

    /// <summary>
    /// Output width in pixels. Not the window's width: a save screenshot renders
    /// the world at its own size, and maths in interface units against this
    /// would be wrong by the screenshot's zoom.
    /// </summary>
    public int Width { get { return Output.Width; } }

    /// <summary>
    /// Output height in pixels.
    /// </summary>
    public int Height { get { return Output.Height; } }

    /// <summary>
    /// The renderer's sprite batcher.
    /// </summary>
    public SpriteBatch Batch { get; internal set; }

    /// <summary>
    /// The world zoom, for decorations that want to stay a size on screen.
    /// </summary>
    public float Zoom { get; internal set; }

    /// <summary>
    /// True while this frame is a save-screenshot capture. A save screenshot
    /// renders at its own resolution regardless of the window, so position and
    /// scale against that resolution rather than against sizes recorded in
    /// window pixels.
    /// </summary>
    public bool ForSaveScreenshot { get; internal set; }

    /// <summary>
    /// Where a map coordinate lands in this target's pixels, or null off screen.
    /// </summary>
    /// <param name="mapPosition">Map coordinates.</param>
    public Vector2? ToPixels(Vector3 mapPosition) {
      Vector2? ui = World.ToScreen(mapPosition);
      if (!ui.HasValue) return null;
      // World.ToScreen returns interface units: convert to pixels before
      // applying the capture's offset and scale.
      Rectangle px = Interface.ToPixels(new Rectangle((int)Math.Round(ui.Value.X), (int)Math.Round(ui.Value.Y), 0, 0));
      return new Vector2((px.X - From.X) * Scale, (px.Y - From.Y) * Scale);
    }

    /// <summary>
    /// A UI-unit rectangle mapped into window pixels, then shifted and scaled
    /// into output pixels. A save screenshot renders at its own resolution
    /// regardless of the window, so anything drawn in window pixels is off by
    /// the same factor the image is enlarged by. Convert first, then scale.
    /// </summary>
    /// <param name="interfaceUnits">A rectangle in the game's interface units.</param>
    public Rectangle ToPixels(Rectangle interfaceUnits) {
      Rectangle px = Interface.ToPixels(interfaceUnits);
      // On ordinary frames the window-pixel rectangle is already in output pixels and is returned
      // as it is.
      if (Scale == 1f && From == Vector2.Zero) return px;
      // The left and top edges are floored and the right and bottom edges are ceiled, so the
      // result covers every output pixel the scaled rectangle touches. Example: X 10, Right 15,
      // From.X 0, Scale 1.5 gives x 15, right 23 (from 22.5), width 8.
      int x = (int)Math.Floor((px.X - From.X) * Scale);
      int y = (int)Math.Floor((px.Y - From.Y) * Scale);
      return new Rectangle(x, y, (int)Math.Ceiling((px.Right - From.X) * Scale) - x,
        (int)Math.Ceiling((px.Bottom - From.Y) * Scale) - y);
    }

    /// <summary>
    /// Draws the world back unchanged. Wrap it in a filter to warp, tint or blur.
    /// </summary>
    public void CopyInput() {
      // Opaque blending replaces the output's pixels rather than mixing with them, and point
      // sampling keeps them one-to-one.
      Device.SetRenderTarget(Output);
      Batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp,
        DepthStencilState.None, RasterizerState.CullNone);
      Batch.Draw(Input, Vector2.Zero, Color.White);
      Batch.End();
    }

    /// <summary>
    /// A reusable intermediate target of this size, for a filter that draws in
    /// more than one pass. Keyed per mod and name, so two mods never share one;
    /// re-created when the size changes; far cheaper than allocating every frame.
    /// </summary>
    /// <param name="mod">The mod, which scopes the target to it.</param>
    /// <param name="name">A name unique within that mod.</param>
    /// <param name="width">Target width in pixels.</param>
    /// <param name="height">Target height in pixels.</param>
    public RenderTarget2D Scratch(WorksMod mod, string name, int width, int height) {
      if (mod == null) throw new ArgumentNullException("mod");
      // The key joins the mod's Id and the name, so the same name used by two mods gives two
      // targets.
      return PostProcess.ScratchFor(mod.Id + "/" + name, width, height);
    }
  }

  /// <summary>
  /// Holds the per-frame state that Starting sets up and Done consumes, plus the scratch targets
  /// handed out through WorldPicture.
  /// </summary>
  internal static class PostProcess {
    // The world frame renders into an offscreen target with the view's own
    // viewport. Bound targets are restored rather than assuming there were
    // none: save screenshots draw with one bound, and resetting it would lose
    // that capture.

    internal static RenderTarget2D ScratchFor(string key, int w, int h) {
      RenderTarget2D t;
      // A stored target is returned only if it is not disposed and matches the requested size.
      // Otherwise it is disposed and replaced. A zero or negative size gives a 1×1 target.
      if (scratch.TryGetValue(key, out t) && !t.IsDisposed && t.Width == w && t.Height == h) return t;
      if (t != null) t.Dispose();
      t = new RenderTarget2D(picture.Device, Math.Max(1, w), Math.Max(1, h), false,
        SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
      scratch[key] = t;
      return t;
    }

    /// <summary>
    /// Set by Starting only after the world target is bound. Done checks it and clears it, so one
    /// Done call follows each successful Starting.
    /// </summary>
    private static bool active;
    /// <summary>
    /// The first input of every frame. It carries depth and stencil because the world itself draws
    /// into it.
    /// </summary>
    private static RenderTarget2D world;
    /// <summary>
    /// The alternate target that handlers draw into. It is kept at the world target's size.
    /// </summary>
    private static RenderTarget2D second;
    private static readonly Dictionary<string, RenderTarget2D> scratch = new Dictionary<string, RenderTarget2D>();
    private static readonly WorldPicture picture = new WorldPicture();
    /// <summary>
    /// Bindings from before the redirect. An empty array means the back buffer was bound.
    /// </summary>
    private static RenderTargetBinding[] saved = new RenderTargetBinding[0];
    private static Viewport savedViewport;
    private static SpriteBatch batch;
    /// <summary>
    /// Once set, Starting returns at once for the rest of the run.
    /// </summary>
    private static bool broken;
    /// <summary>
    /// Frames counts frames drawn back. Effects counts handler passes that reported drawing.
    /// </summary>
    internal static long Frames, Effects;

    /// <summary>
    /// Returns t if it is still usable, otherwise a new target. The caller must store the result,
    /// because the old one may now be disposed.
    /// </summary>
    private static RenderTarget2D Target(GraphicsDevice g, RenderTarget2D t, int w, int h, DepthFormat depth) {
      // Reused while nothing changed; reallocated when it must differ.
      if (t != null && !t.IsDisposed && t.Width == w && t.Height == h) return t;
      if (t != null) t.Dispose();
      return new RenderTarget2D(g, w, h, false, SurfaceFormat.Color, depth, 0, RenderTargetUsage.PreserveContents);
    }

    internal static void Starting(a7m view, cp9 context) {
      active = false;
      // With no handlers, or after a failure, nothing is rebound and the game draws as usual.
      if (broken || !WorldDraw.PostProcess.Any) return;
      try {
        GraphicsDevice g = DrawContexts.Device(context);
        // Captured before SetRenderTarget below replaces them, so Done can put them back.
        saved = g.GetRenderTargets();
        savedViewport = g.Viewport;

        // Size to what the game drew for. A save screenshot renders offscreen at
        // its own resolution, so this render completes into a target of that
        // size.
        RenderTarget2D destination = saved.Length > 0 ? saved[0].RenderTarget as RenderTarget2D : null;
        int w, h;

        // A save screenshot being captured supplies the offset and scale of its
        // picture.
        Vector2 offset;
        float scale;
        if (UnderRailWorks.Internal.SaveScreenshot.Capturing(g,
          out offset, out scale)) { picture.From = offset; picture.Scale = scale; }
        else { picture.From = Vector2.Zero; picture.Scale = 1f; }

        if (destination != null) { w = destination.Width; h = destination.Height; }
        else {
          // Otherwise the back buffer.
          w = g.PresentationParameters.BackBufferWidth;
          h = g.PresentationParameters.BackBufferHeight;
        }

        // A target with depth and stencil, cleared, because an offscreen target
        // starts uninitialised.
        world = Target(g, world, w, h, DepthFormat.Depth24Stencil8);
        g.SetRenderTarget(world);
        // Binding a target resets the viewport to the whole target. Putting the saved one back
        // makes the world draw in the same rectangle it would have used on the destination.
        g.Viewport = savedViewport;
        g.Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil, Color.Black, 1f, 0);

        // A bound destination means a save screenshot is being captured.
        picture.ForSaveScreenshot = destination != null;

        active = true;
      } catch (Exception ex) { Broke(ex); }
    }

    internal static void Done(a7m view, cp9 context) {
      // Cleared at once, so a repeated Done without a new Starting does nothing.
      if (!active) return;
      active = false;
      GraphicsDevice g = DrawContexts.Device(context);
      try {
        if (batch == null || batch.IsDisposed) batch = new SpriteBatch(g);
        second = Target(g, second, world.Width, world.Height, DepthFormat.None);
        picture.Device = g;
        picture.Batch = batch;

        picture.Zoom = WorldViews.Zoom(view);
        // Input starts as the world image, and output as the spare target.
        RenderTarget2D input = world, output = second;
        Hook<Func<WorldPicture, bool>> hook = WorldDraw.PostProcess;
        Func<WorldPicture, bool>[] all = hook.Snapshot;
        for (int h = 0; h < all.Length; h++) {
          picture.Input = input; picture.Output = output;
          g.SetRenderTarget(output);
          // A handler draws over the whole output, not just the game's viewport.
          g.Viewport = new Viewport(0, 0, output.Width, output.Height);
          // The token from Starting is handed back in the finally block, whether the handler
          // returns or throws.
          long token = hook.Starting();
          bool drew = false;
          try { drew = all[h](picture); }
          catch (Exception ex) {
            drew = false;
            // End whatever batch the handler left open, or nothing else gets
            // drawn this frame.
            try { batch.End(); } catch { /* not begun */ }
            hook.Failed(all, h, ex); // another still draws
          }
          finally { hook.Done(all, h, token); }
          // A false return or an exception leaves input as it was, so the next handler reads the
          // same image and redraws the same output. Example: with three handlers where the second
          // returns false, the third reads the first's result.
          if (!drew) continue;
          Effects++;
          // After the swap, input always holds the latest result.
          RenderTarget2D swap = input; input = output; output = swap;
        }

        // The saved bindings are restored before drawing back, so the result lands where the game
        // was drawing.
        if (saved.Length == 0) g.SetRenderTarget(null);
        else g.SetRenderTargets(saved);
        g.Viewport = savedViewport;

        // Read only the viewport's rectangle of the result.
        batch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp,
          DepthStencilState.None, RasterizerState.CullNone);
        // The world drew only inside the saved viewport, so only that area of the result is read.
        // It is drawn at the viewport's origin, which is where the destination rectangle (0,0)
        // falls.
        batch.Draw(input, new Rectangle(0, 0, savedViewport.Width, savedViewport.Height),
          new Rectangle(savedViewport.X, savedViewport.Y, savedViewport.Width, savedViewport.Height), Color.White);
        batch.End();
        Frames++;
      } catch (Exception ex) {
        // Bindings are restored even after a failure, so the game's remaining drawing does not go
        // into the offscreen target.
        Broke(ex);
        try {
          if (saved.Length == 0) g.SetRenderTarget(null);
          else g.SetRenderTargets(saved);
          g.Viewport = savedViewport;
        } catch { /* game's own problem now */ }
      }
    }

    private static void Broke(Exception ex) {
      // Clearing active as well means a pending Done does nothing.
      broken = true;
      active = false;
      UnderRailWorks.Internal.Log.Error("post-processing: " + ex.GetType().Name + ": " + ex.Message
        + " (off until restart)");
    }
  }
}
