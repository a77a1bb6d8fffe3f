/*
 * Stand-in for FNA (not the real library): the graphics types Works and the stand-in game use.
 * Textures and render targets keep their size and pixels; the device, sprite batch, effects and
 * the state objects record what they are given and draw nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SurfaceFormat { Color = 0 }

    public enum DepthFormat { None = 0, Depth24Stencil8 = 3 }

    public enum RenderTargetUsage { DiscardContents = 0, PreserveContents = 1 }

    public enum SpriteSortMode { Deferred = 0, Immediate = 1 }

    [Flags]
    public enum SpriteEffects { None = 0, FlipHorizontally = 1, FlipVertically = 2 }

    [Flags]
    public enum ClearOptions { Target = 1, DepthBuffer = 2, Stencil = 4 }

    public enum CullMode { None = 0, CullClockwiseFace = 1, CullCounterClockwiseFace = 2 }

    public abstract class GraphicsResource : IDisposable
    {
        public GraphicsDevice GraphicsDevice { get; protected set; }
        public bool IsDisposed { get; private set; }

        public void Dispose() { IsDisposed = true; }
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
    }

    public struct Viewport
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Viewport(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }

        public Rectangle Bounds { get { return new Rectangle(X, Y, Width, Height); } }
    }

    public struct RenderTargetBinding
    {
        private readonly Texture renderTarget;

        public RenderTargetBinding(RenderTarget2D renderTarget) { this.renderTarget = renderTarget; }

        public Texture RenderTarget { get { return renderTarget; } }

        public static implicit operator RenderTargetBinding(RenderTarget2D renderTarget) { return new RenderTargetBinding(renderTarget); }
    }

    /// <summary>The textures bound to the device's sampler slots.</summary>
    public sealed class TextureCollection
    {
        private readonly Texture[] textures = new Texture[16];

        public Texture this[int index]
        {
            get { return textures[index]; }
            set { textures[index] = value; }
        }
    }

    /// <summary>
    /// Records the state drawing sets (targets, viewport, scissor, bound textures). Clear fills a
    /// bound render target's pixels; nothing else is drawn.
    /// </summary>
    public class GraphicsDevice : IDisposable
    {
        private RenderTargetBinding[] targets = new RenderTargetBinding[0];

        public GraphicsDevice(PresentationParameters presentationParameters)
        {
            PresentationParameters = presentationParameters;
            Textures = new TextureCollection();
            Viewport = new Viewport(0, 0, presentationParameters.BackBufferWidth, presentationParameters.BackBufferHeight);
            ScissorRectangle = Viewport.Bounds;
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public Viewport Viewport { get; set; }
        public Rectangle ScissorRectangle { get; set; }
        public TextureCollection Textures { get; private set; }
        public bool IsDisposed { get; private set; }

        public RenderTargetBinding[] GetRenderTargets() { return (RenderTargetBinding[])targets.Clone(); }

        /// <summary>Binds one target, or the back buffer for null; the viewport and scissor become its whole area.</summary>
        public void SetRenderTarget(RenderTarget2D renderTarget)
        {
            if (renderTarget == null) SetRenderTargets(null);
            else SetRenderTargets(new RenderTargetBinding(renderTarget));
        }

        public void SetRenderTargets(params RenderTargetBinding[] renderTargets)
        {
            targets = renderTargets == null ? new RenderTargetBinding[0] : (RenderTargetBinding[])renderTargets.Clone();
            var first = targets.Length > 0 ? targets[0].RenderTarget as Texture2D : null;
            Viewport = first != null ? new Viewport(0, 0, first.Width, first.Height)
                : new Viewport(0, 0, PresentationParameters.BackBufferWidth, PresentationParameters.BackBufferHeight);
            ScissorRectangle = Viewport.Bounds;
        }

        public void Clear(Color color) { Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil, color, 1f, 0); }

        public void Clear(ClearOptions options, Color color, float depth, int stencil)
        {
            if ((options & ClearOptions.Target) == 0) return;
            foreach (var binding in targets)
            {
                var target = binding.RenderTarget as Texture2D;
                if (target != null) target.Fill(color);
            }
        }

        public void Dispose() { IsDisposed = true; }
    }

    public abstract class Texture : GraphicsResource
    {
        public SurfaceFormat Format { get; protected set; }
    }

    /// <summary>A picture of Color pixels, row by row, that GetData and SetData read and write.</summary>
    public class Texture2D : Texture
    {
        private readonly Color[] pixels;

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height)
            : this(graphicsDevice, width, height, false, SurfaceFormat.Color) { }

        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat format)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(width <= 0 ? "width" : "height");
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            Format = format;
            pixels = new Color[width * height];
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public Rectangle Bounds { get { return new Rectangle(0, 0, Width, Height); } }

        internal void Fill(Color color) { for (int i = 0; i < pixels.Length; i++) pixels[i] = color; }

        public void GetData<T>(T[] data) where T : struct { GetData(0, null, data, 0, data.Length); }

        /// <summary>Copies the rectangle's pixels (the whole picture for null), row by row, into data.</summary>
        public void GetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            var r = Area(rect);
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(startIndex, elementCount));
            if (bytes.Length != r.Width * r.Height * 4) throw new ArgumentException("The data is not the size of the area", "data");
            var source = MemoryMarshal.AsBytes(pixels.AsSpan());
            for (int y = 0; y < r.Height; y++)
                source.Slice(((r.Y + y) * Width + r.X) * 4, r.Width * 4).CopyTo(bytes.Slice(y * r.Width * 4));
        }

        public void SetData<T>(T[] data) where T : struct { SetData(0, null, data, 0, data.Length); }

        /// <summary>Writes data, row by row, into the rectangle (the whole picture for null).</summary>
        public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            var r = Area(rect);
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(startIndex, elementCount));
            if (bytes.Length != r.Width * r.Height * 4) throw new ArgumentException("The data is not the size of the area", "data");
            var target = MemoryMarshal.AsBytes(pixels.AsSpan());
            for (int y = 0; y < r.Height; y++)
                bytes.Slice(y * r.Width * 4, r.Width * 4).CopyTo(target.Slice(((r.Y + y) * Width + r.X) * 4));
        }

        private Rectangle Area(Rectangle? rect)
        {
            var r = rect ?? Bounds;
            if (r.X < 0 || r.Y < 0 || r.Width <= 0 || r.Height <= 0 || r.Right > Width || r.Bottom > Height)
                throw new ArgumentOutOfRangeException("rect", "The rectangle " + r + " is not inside the " + Width + "x" + Height + " texture");
            return r;
        }

        /// <summary>Writes the picture as a PNG of the given size, scaled by nearest pixel where it differs.</summary>
        public void SaveAsPng(Stream stream, int width, int height)
        {
            var scaled = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    scaled[y * width + x] = pixels[(y * Height / height) * Width + x * Width / width];
            Png.Write(stream, scaled, width, height);
        }

        /// <summary>A texture from a PNG stream.</summary>
        public static Texture2D FromStream(GraphicsDevice graphicsDevice, Stream stream)
        {
            int width, height;
            var read = Png.Read(stream, out width, out height);
            var texture = new Texture2D(graphicsDevice, width, height);
            read.CopyTo(texture.pixels, 0);
            return texture;
        }
    }

    public class RenderTarget2D : Texture2D
    {
        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, bool mipMap, SurfaceFormat preferredFormat,
            DepthFormat preferredDepthFormat, int preferredMultiSampleCount, RenderTargetUsage usage)
            : base(graphicsDevice, width, height, mipMap, preferredFormat)
        {
            DepthStencilFormat = preferredDepthFormat;
            MultiSampleCount = preferredMultiSampleCount;
            RenderTargetUsage = usage;
        }

        public DepthFormat DepthStencilFormat { get; private set; }
        public int MultiSampleCount { get; private set; }
        public RenderTargetUsage RenderTargetUsage { get; private set; }
    }

    /// <summary>A font whose glyphs all share one width: MeasureString counts characters and lines.</summary>
    public class SpriteFont
    {
        public SpriteFont(int lineSpacing, int glyphWidth)
        {
            LineSpacing = lineSpacing;
            GlyphWidth = glyphWidth;
        }

        public int LineSpacing { get; set; }
        public int GlyphWidth { get; private set; }

        public Vector2 MeasureString(string text)
        {
            // A null text throws NullReferenceException from Split here, where FNA's MeasureString
            // throws ArgumentNullException.
            var lines = text.Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.TrimEnd('\r').Length);
            return new Vector2(longest * GlyphWidth, lines.Length * LineSpacing);
        }
    }

    public class BlendState : GraphicsResource
    {
        public static readonly BlendState AlphaBlend = new BlendState { Name = "BlendState.AlphaBlend" };
        public static readonly BlendState Opaque = new BlendState { Name = "BlendState.Opaque" };

        public string Name { get; set; }
    }

    public class SamplerState : GraphicsResource
    {
        public static readonly SamplerState PointClamp = new SamplerState { Name = "SamplerState.PointClamp" };

        public string Name { get; set; }
    }

    public class DepthStencilState : GraphicsResource
    {
        public static readonly DepthStencilState Default = new DepthStencilState { Name = "DepthStencilState.Default" };
        public static readonly DepthStencilState None = new DepthStencilState { Name = "DepthStencilState.None" };

        public string Name { get; set; }
    }

    public class RasterizerState : GraphicsResource
    {
        public static readonly RasterizerState CullNone = new RasterizerState { Name = "RasterizerState.CullNone", CullMode = CullMode.None };

        public RasterizerState() { CullMode = CullMode.CullCounterClockwiseFace; }

        public string Name { get; set; }
        public CullMode CullMode { get; set; }
        public bool ScissorTestEnable { get; set; }
    }

    /// <summary>One named effect parameter, holding the last value set.</summary>
    public sealed class EffectParameter
    {
        internal EffectParameter(string name) { Name = name; }

        public string Name { get; private set; }
        public object Value { get; private set; }

        public void SetValue(Matrix value) { Value = value; }
    }

    /// <summary>An effect's parameters by name; a name is made on first use.</summary>
    public sealed class EffectParameterCollection
    {
        private readonly Dictionary<string, EffectParameter> parameters = new Dictionary<string, EffectParameter>();

        public EffectParameter this[string name]
        {
            get
            {
                EffectParameter p;
                // An unknown name makes a new parameter here, where FNA's indexer returns null for
                // a name the effect does not have, so code that tests for null never sees null
                // from this stub.
                if (!parameters.TryGetValue(name, out p)) parameters[name] = p = new EffectParameter(name);
                return p;
            }
        }
    }

    /// <summary>A shader effect: keeps its code and parameters, runs nothing.</summary>
    public class Effect : GraphicsResource
    {
        public Effect(GraphicsDevice graphicsDevice, byte[] effectCode)
        {
            GraphicsDevice = graphicsDevice;
            // The bytes are kept and never read, where FNA parses them into the effect's
            // techniques and parameters and fails on code that is not a valid effect.
            EffectCode = effectCode;
            Parameters = new EffectParameterCollection();
        }

        public byte[] EffectCode { get; private set; }
        public EffectParameterCollection Parameters { get; private set; }
    }

    /// <summary>
    /// Records the states of the batch begun and counts the sprites drawn in it; draws nothing.
    /// Begin while begun, and End or Draw while not, throw as FNA's do.
    /// </summary>
    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) { GraphicsDevice = graphicsDevice; }

        public bool Begun { get; private set; }
        public SpriteSortMode SortMode { get; private set; }
        public BlendState BlendState { get; private set; }
        public SamplerState SamplerState { get; private set; }
        public DepthStencilState DepthStencilState { get; private set; }
        public RasterizerState RasterizerState { get; private set; }
        public Effect Effect { get; private set; }
        public Matrix TransformMatrix { get; private set; }
        /// <summary>Sprites and strings drawn since the last Begin.</summary>
        public int Drawn { get; private set; }

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
            DepthStencilState depthStencilState, RasterizerState rasterizerState)
        {
            Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, null, Matrix.Identity);
        }

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
            DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect)
        {
            Begin(sortMode, blendState, samplerState, depthStencilState, rasterizerState, effect, Matrix.Identity);
        }

        public void Begin(SpriteSortMode sortMode, BlendState blendState, SamplerState samplerState,
            DepthStencilState depthStencilState, RasterizerState rasterizerState, Effect effect, Matrix transformMatrix)
        {
            if (Begun) throw new InvalidOperationException("Begin cannot be called again until End has been successfully called.");
            Begun = true;
            SortMode = sortMode;
            BlendState = blendState ?? BlendState.AlphaBlend;
            // Only the blend state falls back to a default here, while FNA also turns a null
            // sampler into LinearClamp, a null depth stencil state into None and a null rasterizer
            // state into CullCounterClockwise, and those stay null in this stub.
            SamplerState = samplerState;
            DepthStencilState = depthStencilState;
            RasterizerState = rasterizerState;
            Effect = effect;
            TransformMatrix = transformMatrix;
            Drawn = 0;
        }

        public void End()
        {
            if (!Begun) throw new InvalidOperationException("End was called, but Begin has not yet been called.");
            Begun = false;
        }

        public void Draw(Texture2D texture, Vector2 position, Color color) { Drew(texture); }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) { Drew(texture); }

        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) { Drew(texture); }

        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { Drew(texture); }

        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color)
        {
            // Only the font is checked: a null text is counted as a draw, where FNA throws
            // ArgumentNullException for it.
            if (spriteFont == null) throw new ArgumentNullException("spriteFont");
            Drew(null);
        }

        /// <summary>
        /// A null texture is counted like any other, where FNA's Draw throws ArgumentNullException
        /// for it.
        /// </summary>
        private void Drew(Texture2D texture)
        {
            if (!Begun) throw new InvalidOperationException("Draw was called, but Begin has not yet been called.");
            Drawn++;
        }
    }

    public class DisplayMode
    {
        public DisplayMode(int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
    }

    /// <summary>The display the game runs on: its current mode and the modes it supports, as the stand-in game sets them.</summary>
    public class GraphicsAdapter
    {
        public GraphicsAdapter(DisplayMode currentDisplayMode, IList<DisplayMode> supportedDisplayModes)
        {
            CurrentDisplayMode = currentDisplayMode;
            SupportedDisplayModes = supportedDisplayModes;
        }

        /// <summary>The stand-in has no display of its own: one 1920x1080 screen, unless the game sets another.</summary>
        public static GraphicsAdapter DefaultAdapter { get; set; } = new GraphicsAdapter(new DisplayMode(1920, 1080),
            new List<DisplayMode> { new DisplayMode(1280, 720), new DisplayMode(1600, 900), new DisplayMode(1920, 1080) });

        public DisplayMode CurrentDisplayMode { get; private set; }
        public IList<DisplayMode> SupportedDisplayModes { get; private set; }
    }
}
