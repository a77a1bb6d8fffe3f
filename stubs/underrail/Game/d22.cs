/*
 * Stand-in for the game's type d22 (not the real game): the pen a run of formatted text is
 * written with, a font name and a colour.
 */
public class d22
{
    public string a;
    public Microsoft.Xna.Framework.Color b;

    public d22(string font, Microsoft.Xna.Framework.Color color)
    {
        a = font;
        b = color;
    }
}
