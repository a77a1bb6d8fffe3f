/*
 * Stand-in for the game's type by8 (not the real game): a composed sprite: a base sprite d and two
 * layers f and g drawn over it. a(context, layer, view) draws it for a layer; the drawing may
 * change the device's clip, so a() puts the clip back after.
 */
using Microsoft.Xna.Framework;

public class by8 : chf
{
    public chf d;
    public a2f f;
    public a2f g;

    public by8(chf baseSprite, a2f over1, a2f over2) : base(baseSprite == null ? null : baseSprite.a())
    {
        d = baseSprite;
        f = over1;
        g = over2;
    }

    /// <summary>Draws the base with the layer's box and colours, then the layers over it.</summary>
    public void a(cp9 context, a2f layer, bkx view)
    {
        var device = context.c;
        Rectangle clip = device.ScissorRectangle;
        if (d != null) d.avw(context, layer.m, layer.c, layer.e ?? Color.White, layer.i, Vector2.Zero, layer.k, 0f, (byte)1, Vector2.One);
        if (f != null) f.f3(context, view);
        if (g != null) g.f3(context, view);
        device.ScissorRectangle = clip;
    }
}
