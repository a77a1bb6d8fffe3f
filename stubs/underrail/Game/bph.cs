/*
 * Stand-in for the game's type bph (not the real game): one run of formatted text, its pen, its
 * text and what it links to (null for plain text).
 */
public class bph
{
    public d22 a;
    public string b;
    public object c;

    public bph(d22 pen, string text, object link)
    {
        a = pen;
        b = text;
        c = link;
    }
}
