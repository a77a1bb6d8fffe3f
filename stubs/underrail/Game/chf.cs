/*
 * Stand-in for the game's type chf (not the real game): a sprite, a texture it is cut from; avw
 * draws it, which the stand-in counts and does not render.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class chf
{
    readonly Texture2D texture;
    int drawn;

    public chf(Texture2D texture)
    {
        this.texture = texture;
    }

    /// <summary>The texture the sprite is cut from.</summary>
    public Texture2D a()
    {
        return texture;
    }

    public void avw(cp9 context, Rectangle dest, Rectangle source, Color color, float rotation,
        Vector2 origin, SpriteEffects flip, float depth, byte mode, Vector2 scale)
    {
        drawn++;
    }
}
