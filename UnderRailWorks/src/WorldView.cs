/*
 * Wraps the game's view, draw-context, batch and shader objects in small structs so other add-ons
 * can use them without the game's own types. Each struct holds one reference and forwards calls to
 * WorldViews or DrawContexts, or to the held object itself. A default struct holds null, which
 * IsNull reports. WorldView and DrawContext compare by the reference identity of what they hold,
 * so two wrappers of one game object are equal and hash alike.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace UnderRailWorks
{
    // The game's world view, held as a value.
    public struct WorldView : IEquatable<WorldView>
    {
        internal readonly a7m Game;

        internal WorldView(a7m view)
        {
            Game = view;
        }

        public bool IsNull
        {
            get { return Game == null; }
        }

        public object Key
        {
            // Returns the held object itself, typed as object, so it can key a dictionary by
            // identity.
            get { return Game; }
        }

        public float Zoom
        {
            get { return WorldViews.Zoom(Game); }
        }

        public RasterizerState Clip
        {
            get { return WorldViews.Clip(Game); }
        }

        public void BeginWorldBatch(DrawContext context, SpriteSortMode sort, BlendState blend,
            SamplerState sampler, DepthStencilState depth, RasterizerState rasterizer)
        {
            WorldViews.BeginWorldBatch(Game, context.Game, sort, blend, sampler, depth, rasterizer);
        }

        // Begins a world batch deferred and point-clamped with the pass rasterizer, using alpha blend and
        // default depth unless others are given.
        public void BeginLikeWorld(DrawContext context, BlendState blend = null, DepthStencilState depth = null)
        {
            WorldViews.BeginWorldBatch(Game, context.Game, SpriteSortMode.Deferred,
                blend ?? BlendState.AlphaBlend, SamplerState.PointClamp, depth ?? DepthStencilState.Default, WorldViews.PassRasterizer);
        }
        /// <summary>
        /// Builds a new dictionary on every read, copying each shader's list into Layer wrappers;
        /// changes to the result never reach the game, and finding no layers gives an empty
        /// dictionary.
        /// </summary>
        public IDictionary<string, System.Collections.Generic.IList<Layer>> ShaderLayers
        {
            get
            {
                var layers = new Dictionary<string, System.Collections.Generic.IList<Layer>>();
                var found = WorldViews.ShaderLayers(Game);
                if (found != null) foreach (KeyValuePair<string, System.Collections.Generic.List<a2f>> shader in found)
                {
                    var items = new System.Collections.Generic.List<Layer>(shader.Value.Count);
                    foreach (a2f layer in shader.Value) items.Add(new Layer(layer));
                    layers[shader.Key] = items;
                }
                return layers;
            }
        }

        public bool Equals(WorldView o)
        {
            // Reference identity, not the held object's own Equals.
            return ReferenceEquals(Game, o.Game);
        }

        public override bool Equals(object o)
        {
            // Any object that is not a WorldView is unequal, even one wrapping the same game
            // object.
            return o is WorldView && Equals((WorldView)o);
        }

        public override int GetHashCode()
        {
            // RuntimeHelpers.GetHashCode ignores any override on the held type, matching the
            // identity test in Equals; a null Game hashes to 0.
            return RuntimeHelpers.GetHashCode(Game);
        }

        public static bool operator ==(WorldView a, WorldView b)
        {
            // The operators test identity directly and agree with Equals.
            return ReferenceEquals(a.Game, b.Game);
        }

        public static bool operator !=(WorldView a, WorldView b)
        {
            return !ReferenceEquals(a.Game, b.Game);
        }
    }

    // The game's draw context, held as a value.
    public struct DrawContext : IEquatable<DrawContext>
    {
        internal readonly cp9 Game;

        internal DrawContext(cp9 context)
        {
            Game = context;
        }

        public bool IsNull
        {
            get { return Game == null; }
        }

        public GraphicsDevice Device
        {
            get { return DrawContexts.Device(Game); }
        }

        // Ends the game's batch.
        public void EndBatch()
        {
            DrawContexts.EndBatch(Game);
        }

        // Begins the game's batch again after EndBatch, with the given rasterizer.
        public void ResumeBatch(RasterizerState rasterizer)
        {
            DrawContexts.ResumeBatch(Game, rasterizer);
        }

        public GameBatch Batch
        {
            // Each read wraps Game.b() afresh; GameBatch defines no equality of its own.
            get { return new GameBatch(Game.b()); }
        }

        public bool Equals(DrawContext o)
        {
            return ReferenceEquals(Game, o.Game);
        }

        public override bool Equals(object o)
        {
            return o is DrawContext && Equals((DrawContext)o);
        }

        public override int GetHashCode()
        {
            // Identity hash, matching Equals, as in WorldView.
            return RuntimeHelpers.GetHashCode(Game);
        }

        public static bool operator ==(DrawContext a, DrawContext b)
        {
            return ReferenceEquals(a.Game, b.Game);
        }

        public static bool operator !=(DrawContext a, DrawContext b)
        {
            return !ReferenceEquals(a.Game, b.Game);
        }
    }

    // The game's sprite batch, held as a value.
    public struct GameBatch
    {
        internal readonly ob Game;

        internal GameBatch(ob batch)
        {
            Game = batch;
        }

        public bool IsNull
        {
            get { return Game == null; }
        }

        // Ends the batch.
        public void End()
        {
            // Calls the game's batch directly rather than going through DrawContexts.
            Game.an();
        }

        public void Begin(SpriteSortMode sort, BlendState blend, SamplerState sampler,
            DepthStencilState depth, RasterizerState rasterizer, Effect effect)
        {
            DrawContexts.Begin(Game, sort, blend, sampler, depth, rasterizer, effect);
        }
    }

    // A world layer shader, held as a value.
    public struct LayerShader
    {
        internal readonly cmk Game;

        internal LayerShader(cmk shader)
        {
            Game = shader;
        }

        public bool IsNull
        {
            get { return Game == null; }
        }

        // The shader the game has under a name.
        public static LayerShader Find(string name)
        {
            // Wraps b6l.a's result for the name without checking it.
            return new LayerShader(b6l.a(name));
        }

        // The game's own effect for the shader, in the given context and view.
        public Effect Effect(DrawContext context, WorldView view)
        {
            // Passes on the raw game objects held by all three values.
            return DrawContexts.ShaderEffect(Game, context.Game, view.Game);
        }

        // Sets the game's own parameters on the effect for the layer, in the view it draws by.
        public void SetParameters(Effect effect, Layer layer, WorldView view)
        {
            DrawContexts.ShaderParameters(Game, effect, layer.Game, view.Game);
        }
    }
}
