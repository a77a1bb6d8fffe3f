/*
 * Stand-in for the game's type cp9 (not the real game): a drawing context: the graphics device
 * (field c), the loaded effects (field a, on the base type DrawContextBase, since a C# type cannot have a field
 * and methods both named a), the sprite batch b(), and a() / a(RasterizerState) that end the
 * batch and begin it again with a rasterizer state. Nothing is drawn.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

public class cp9 : DrawContextBase
{
    public GraphicsDevice c;
    private readonly ob batch;
    private bool open = true;
    private RasterizerState rasterizer;

    public cp9(GraphicsDevice device, ob batch)
    {
        c = device;
        this.batch = batch;
    }

    /// <summary>The sprite batch.</summary>
    public ob b() { return batch; }

    /// <summary>Ends the batch.</summary>
    public void a() { open = false; }

    /// <summary>Begins the batch again with a rasterizer state (null for the default).</summary>
    public void a(RasterizerState state)
    {
        rasterizer = state;
        open = true;
    }
}
