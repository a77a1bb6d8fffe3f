/*
 * Stand-in for the game's type drl (not the real game): the world's sprite batch; its projection
 * is set by its base (EffectBatch).
 */
using Microsoft.Xna.Framework.Graphics;

public class drl : EffectBatch
{
    public drl(Effect effect) : base(effect) { }
}
