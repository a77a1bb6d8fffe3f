/*
 * Stand-in for the game's type a7m (not the real game): the world view, the control the map is
 * shown in. It keeps the drawing lists by picture name, its half size and the batch states a world
 * pass begins with; the stand-in draws nothing.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class a7m : dnn, bkx
{
    static RasterizerState aq = new RasterizerState { ScissorTestEnable = true };

    Dictionary<string, List<a2f>> x = new Dictionary<string, List<a2f>>();
    esj @as;
    SpriteSortMode sort;
    BlendState blend;
    SamplerState sampler;
    DepthStencilState depth;
    RasterizerState rasterizer;

    /// <summary>Works out the view's half size again after it was moved or resized.</summary>
    public void f()
    {
        @as = new esj(a3().c / 2, a3().d / 2);
    }

    /// <summary>Starts the world batch with these states.</summary>
    public void iu(cp9 context, SpriteSortMode s, BlendState b, SamplerState sa, DepthStencilState d, RasterizerState r)
    {
        sort = s;
        blend = b;
        sampler = sa;
        depth = d;
        rasterizer = r;
    }

    /// <summary>Draws one layer of the world.</summary>
    public void a(cp9 context, a2f layer, bool shaderPass, bkx pass)
    {
    }

    /// <summary>Draws the world.</summary>
    public void b(cp9 context)
    {
    }

    /// <summary>Draws what sits on one tile.</summary>
    public void b(cp9 context, ak1 tile)
    {
    }

    /// <summary>Draws the view's overlays.</summary>
    public void vo(e6d device, cp9 context)
    {
    }

    /// <summary>Where a tile's floor is drawn on the view.</summary>
    public Vector2 b(int tileX, int tileY)
    {
        return new Vector2(tileX, tileY);
    }
}
