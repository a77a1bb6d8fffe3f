/*
 * Stand-in for the game's type chf (not the real game): a sprite; avw draws it, which the stand-in
 * records and does not render.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class chf
{
    int drawn;

    public void avw(cp9 context, Rectangle dest, Rectangle source, Color color, float rotation,
        Vector2 origin, SpriteEffects flip, float depth, byte mode, Vector2 scale)
    {
        drawn++;
    }
}
