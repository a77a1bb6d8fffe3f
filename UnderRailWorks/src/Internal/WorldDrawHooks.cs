/*
 * The calls the world-drawing transpilers of EngineFixHooks put into the game's drawer, found there
 * by name, so each name must stay unique and public. A world frame runs WorldStarting (trace,
 * lights, post-processing, routing), then for every layer Drawn on the drawer's entry and
 * DrawLayer in place of the layer's own draw, TileExtras in place of each tile's step, WorldDone
 * where the world's target is reset, and the outline pass between BeforePass and AfterPass. Drawn
 * runs the mods' LayerDrawing handlers on one reused route and DrawLayer carries the layer through
 * it. Add, Reverse and Interactive sit in the creature outline builder. Every call catches its own
 * failures, so the game's drawing carries on.
 */
using System;
using System.Reflection;
using Microsoft.Xna.Framework;

namespace UnderRailWorks.Internal
{
    public static class WorldDrawHooks
    {
        /// <summary>
        /// The view whose world frame is being drawn: set by WorldStarting, cleared by WorldDone.
        /// </summary>
        internal static a7m Drawing;
        internal static readonly PropertyInfo LocationProp = typeof(euz).GetProperty("Location");

        /// <summary>
        /// Reused for every layer; route is the one Drawn filled for the layer now being drawn, or
        /// null when no handler asked for anything.
        /// </summary>
        static readonly LayerRoute Route = new LayerRoute();
        static LayerRoute route;
        static readonly UnderRailWorks.TileExtras Extras = new UnderRailWorks.TileExtras();

        public static void WorldStarting(a7m view, cp9 context)
        {
            Drawing = view;
            try
            {
                DrawTrace.FrameStarting();
                Lights.Frame();
                // Post-processing binds its own target first, so the routing takes that one as
                // the world's binding.
                PostProcess.Starting(view, context);
                Passes.Starting(view, context);
            }
            catch (Exception e) { PatchGuard.Failed("WorldDraw.WorldStarting", e); }
        }

        /// <summary>
        /// On entry of the drawer of one layer, before the game reads the layer's tint: the
        /// handlers colour and route it here, one after another, each with its own mod on the
        /// route. The last handler that changed the tint is the one the trace names.
        /// </summary>
        public static void Drawn(a7m view, cp9 context, a2f layer, bool shaderPass)
        {
            route = null;
            try
            {
                World.LayerDrawn(layer);
                string colouredBy = null;
                var hook = WorldDraw.LayerDrawing;
                if (hook.Any)
                {
                    Route.Reset();
                    Route.Layer = new Layer(layer);
                    Route.Tile = TileOf(layer);
                    hook.Run(h =>
                    {
                        Route.mod = ModScope.Current;
                        var tint = Layers.Tint(layer);
                        h(Route);
                        if (Layers.Tint(layer) == tint) return;
                        colouredBy = Route.mod;
                        WorldDraw.Coloured++;
                        Passes.Count(WorldDraw.ColouredBy, Route.mod);
                    });
                    route = Route;
                }
                DrawTrace.Layer(layer, shaderPass, colouredBy);
            }
            catch (Exception e) { PatchGuard.Failed("WorldDraw.Drawn", e); }
        }

        // The tile the layer's map object stands on, or a null tile.
        static MapTile TileOf(a2f layer)
        {
            var owner = Layers.Entity(layer);
            var area = owner == null ? null : Areas.Of(owner);
            if (area == null) return new MapTile(null);
            var at = Entities.MapPosition(owner);
            return new MapTile(Areas.Tile(area, (int)Math.Floor(at.X), (int)Math.Floor(at.Y)));
        }

        /// <summary>
        /// In place of the layer's own draw: through the route Drawn filled for that layer, or
        /// straight on.
        /// </summary>
        public static void DrawLayer(a2f layer, cp9 context, bkx view)
        {
            var r = route;
            route = null;
            if (r == null || !ReferenceEquals(r.Layer.Game, layer)) { layer.f3(context, view); return; }
            Passes.Carry(r, () => layer.f3(context, view), DrawTrace.On ? (Action<string>)DrawTrace.Line : null);
        }

        /// <summary>
        /// In place of a tile's step: the game's own step, then the mods' extras on that tile.
        /// </summary>
        public static void TileExtras(a7m view, cp9 context, ak1 tile)
        {
            view.b(context, tile);
            var hook = WorldDraw.TileExtrasDrawn;
            if (!hook.Any) return;
            Extras.Tile = new MapTile(tile);
            Extras.View = new WorldView(view);
            Extras.Context = new DrawContext(context);
            hook.Run(h => h(Extras));
        }

        /// <summary>
        /// Where the world's target is reset: the splits land, post-processing draws the picture
        /// back, and the frame counts as drawn.
        /// </summary>
        public static void WorldDone(a7m view, cp9 context)
        {
            try
            {
                Passes.Done();
                PostProcess.Done(view, context);
            }
            catch (Exception e) { PatchGuard.Failed("WorldDraw.WorldDone", e); }
            finally { Drawing = null; }
        }

        public static void BeforePass(a7m view)
        {
            DrawTrace.Line("outline pass");
        }

        /// <summary>
        /// On every way out of the outline pass, the frame's last world step: the characters drawn
        /// become World's visible list, and the trace closes the frame.
        /// </summary>
        public static void AfterPass(a7m view, cp9 context)
        {
            try
            {
                World.WorldDone();
                DrawTrace.FrameDone();
            }
            catch (Exception e) { PatchGuard.Failed("WorldDraw.AfterPass", e); }
        }

        /// <summary>
        /// In place of the outline builder's adding of its layer to the creature's set: the set
        /// gets it, and Outlines notes the set as outlined.
        /// </summary>
        public static void Add(bym set, a2f layer)
        {
            set.a(layer);
            Outlines.Outlined(set, layer);
        }

        /// <summary>
        /// The reverse-highlight key as the outline builder reads it: held, or a mod asked for the
        /// highlight marks.
        /// </summary>
        public static bool Reverse(bool down)
        {
            return down || Highlight.Requested();
        }

        /// <summary>
        /// Whether the view takes input, as the outline builder checks it: the view's own answer,
        /// so a mod's request outlines creatures only in a view the player is using.
        /// </summary>
        public static bool Interactive(bool interactive)
        {
            return interactive;
        }
    }
}
