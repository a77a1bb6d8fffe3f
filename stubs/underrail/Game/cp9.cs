/*
 * Stand-in for the game's type cp9 (not the real game): a drawing context: the graphics device
 * (field c), the loaded effects (field a, on the base type DrawContextBase, since a C# type cannot
 * have a field and methods both named a), the sprite batch b(), a() that ends the batch and
 * a(RasterizerState) that begins it again with the interface's states and that rasterizer state.
 * Nothing is drawn.
 */
using Microsoft.Xna.Framework.Graphics;

public class cp9 : DrawContextBase
{
    public GraphicsDevice c;
    private readonly ob batch;

    public cp9(GraphicsDevice device, ob batch)
    {
        c = device;
        this.batch = batch;
    }

    /// <summary>The sprite batch.</summary>
    public ob b() { return batch; }

    /// <summary>Ends the batch.</summary>
    public void a() { batch.an(); }

    /// <summary>Begins the batch again with a rasterizer state (null for the default).</summary>
    public void a(RasterizerState state)
    {
        batch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.PointClamp, DepthStencilState.None, state);
    }
}
