/*
 * Stand-in for the game's type bg1 (not the real game): a screen's background picture: the art's
 * resource name (b) and the part of it shown (d, null for all), drawn over the control's bounds.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class bg1 : euz
{
    /// <summary>The art's resource name.</summary>
    public string b;

    /// <summary>The part of the art shown; null for all of it.</summary>
    public Rectangle? d;

    /// <summary>Draws the art over the control's bounds.</summary>
    public override void iv(e6d time, cp9 context)
    {
        var cache = bpo.GetService<cne>();
        var art = cache == null || b == null ? null : cache.GetResource<Texture2D>(b, null);
        if (art == null) return;
        var area = new Rectangle(Location.X, Location.Y, a3().c, a3().d);
        context.b().xa(art, area, d, Color.White);
    }
}
