/*
 * Stand-in for the game's type ob (not the real game): the game's sprite batch (a bc2, whose w3
 * begins it): draws a texture into a rectangle (xa) or at a point (w7), a string (xb), and ends
 * the batch (an).
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class ob : bc2
{
    public ob(GraphicsDevice device) : base(device)
    {
    }

    /// <summary>Draws a texture into a rectangle.</summary>
    public void xa(Texture2D texture, Rectangle area, Color color)
    {
        Draw(texture, area, color);
    }

    /// <summary>Draws part of a texture (all of it for a null source) into a rectangle.</summary>
    public void xa(Texture2D texture, Rectangle area, Rectangle? source, Color color)
    {
        Draw(texture, area, source, color);
    }

    /// <summary>Draws a texture at a point, scaled, turned and flipped.</summary>
    public void w7(Texture2D texture, Vector2 position, Rectangle? source, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float depth)
    {
        Draw(texture, position, source, color, rotation, origin, scale, effects, depth);
    }

    /// <summary>Draws a string.</summary>
    public void xb(SpriteFont font, string text, Vector2 position, Color color)
    {
        DrawString(font, text, position, color);
    }

    /// <summary>Ends the batch.</summary>
    public void an()
    {
        End();
    }
}
