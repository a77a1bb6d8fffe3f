/*
 * Stand-in for the game (not the real game): the base of the world's sprite batch (drl): it draws
 * through an effect and gives the effect its projection, an orthographic one for the screen's
 * size, shifted by half a pixel. The Works display fix finds a(width, height) by that shape.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class EffectBatch
{
    private readonly Effect effect;
    private Matrix projection;

    public EffectBatch(Effect effect)
    {
        this.effect = effect;
    }

    /// <summary>Sets the effect's projection for a screen of that size.</summary>
    public void a(int width, int height)
    {
        float x = 1f / width;
        float y = -1f / height;
        Matrix m = Matrix.Identity;
        m.M11 = 2f * x;
        m.M22 = 2f * y;
        m.M41 = -1f;
        m.M42 = 1f;
        // half a pixel
        m.M41 -= x;
        m.M42 -= y;
        projection = m;
        effect.Parameters["MatrixTransform"].SetValue(projection);
    }
}
