/*
 * Stand-in for the game's type c68 (not the real game): a text box (a text entry box, t3): its
 * font, where its text sits, its longest text, the extra characters it accepts m(), and the look it
 * copies from the theme (public fields e texture, f offset, g size, written by name).
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class c68 : t3
{
    public Texture2D e;
    public Point f;
    public esj g;

    private string font;
    private Point textAt;
    private int maxLength;
    private readonly List<char> extra = new List<char>();

    /// <summary>Sets the font by name.</summary>
    public void a(string fontName) { font = fontName; }

    /// <summary>Sets where the text sits in the box.</summary>
    public void a(Point offset) { textAt = offset; }

    /// <summary>Sets the longest text the box takes.</summary>
    public void b(int length) { maxLength = length; }

    /// <summary>The characters the box accepts besides letters and digits.</summary>
    public List<char> m() { return extra; }
}
