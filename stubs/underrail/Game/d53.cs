/*
 * Stand-in for the game's type d53 (not the real game): text floating over an entity (a bark, a
 * taunt): the text, its colour, its font (null: the usual one) and whether it is shown big.
 */
using Microsoft.Xna.Framework;

public class d53 : c3r
{
    private readonly string text;
    private readonly Color color;
    private readonly string font;
    private readonly bool big;

    public d53(string text, Color color, string font, bool big)
    {
        this.text = text;
        this.color = color;
        this.font = font;
        this.big = big;
    }
}
