/*
 * Stand-in for the game's type adi (not the real game): the UI's colours: a the colour of
 * headings, ae the outline colour by the attitude a creature holds.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

public static class adi
{
    /// <summary>The colour of headings.</summary>
    public static Color a = new Color(214, 196, 148);

    /// <summary>The outline colour by attitude.</summary>
    public static Dictionary<h, Color> ae = new Dictionary<h, Color>
    {
        { h.a, Color.Red },
        { h.b, Color.Orange },
        { h.c, Color.Gray },
        { h.d, new Color(144, 238, 144) },
        { h.e, new Color(0, 128, 0) },
    };
}
