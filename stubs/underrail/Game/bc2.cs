/*
 * Stand-in for the game's type bc2 (not the real game): the game's sprite batch class (the base of
 * its batch ob); w3 begins the batch with the given states and effect.
 */
using Microsoft.Xna.Framework.Graphics;

public class bc2 : SpriteBatch
{
    public bc2(GraphicsDevice device) : base(device)
    {
    }

    /// <summary>Begins the batch.</summary>
    public void w3(SpriteSortMode sort, BlendState blend, SamplerState sampler, DepthStencilState depth, RasterizerState rasterizer, Effect effect)
    {
        Begin(sort, blend, sampler, depth, rasterizer, effect);
    }
}
