/*
 * Stand-in for the game's type d7w (not the real game): a text label: its font (a(string), g())
 * and its colour from the UI's palette (a(cab)); its text and text colour are the control's (euz).
 */
public class d7w : euz
{
    private string font;
    private cab palette = cab.a;

    /// <summary>Sets the font, by its resource name.</summary>
    public void a(string fontName) { font = fontName; }

    /// <summary>The font's resource name.</summary>
    public string g() { return font; }

    /// <summary>Sets the text colour from the palette (cab.a: plain white).</summary>
    public void a(cab colour) { palette = colour; }
}
