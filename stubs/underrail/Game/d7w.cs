/*
 * Stand-in for the game's type d7w (not the real game): a text label: its font (a(string), g()),
 * its text (g(string)) and its text colour (l).
 */
using Microsoft.Xna.Framework;

public class d7w : euz
{
    private string font;
    private string text;
    private Color color = Color.White;

    /// <summary>Sets the font, by its resource name.</summary>
    public void a(string fontName) { font = fontName; }

    /// <summary>The font's resource name.</summary>
    public string g() { return font; }

    /// <summary>Sets the text.</summary>
    public void g(string value) { text = value; }

    /// <summary>Sets the text colour.</summary>
    public void l(Color value) { color = value; }
}
