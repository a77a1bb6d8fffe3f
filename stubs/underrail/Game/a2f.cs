/*
 * Stand-in for the game's type a2f (not the real game): a sprite layer: one slice of a picture
 * (its sprite d, source c), drawn into a box (m) with a tint, rotation and flip, owned by the
 * layer set of an entity (n). f3 draws it through its sprite; nothing is rendered.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class a2f
{
    /// <summary>The layer's id.</summary>
    public string a;

    /// <summary>Whether the layer is shown.</summary>
    public bool b = true;

    /// <summary>The part of the sprite drawn.</summary>
    public Rectangle c;

    /// <summary>The sprite.</summary>
    public chf d;

    /// <summary>The layer's own tint; null for none.</summary>
    public Color? e;

    /// <summary>The rotation, in radians.</summary>
    public float i;

    /// <summary>The flip.</summary>
    public SpriteEffects k;

    /// <summary>The box drawn into, in screen pixels.</summary>
    public Rectangle m;

    /// <summary>The layer set the layer belongs to.</summary>
    public bym n;

    /// <summary>The shader the layer is drawn with (an outline), or null.</summary>
    public string u;

    /// <summary>The shader's parameters, or null.</summary>
    public Dictionary<string, object> v;

    /// <summary>Draws the layer through its sprite.</summary>
    public virtual void f3(cp9 context, bkx view)
    {
        if (!b || d == null) return;
        d.avw(context, m, c, e ?? Color.White, i, Vector2.Zero, k, 0f, (byte)(n == null || !n.f ? 1 : 2), Vector2.One);
    }
}
