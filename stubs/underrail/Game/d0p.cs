/*
 * Stand-in for the game's type d0p (not the real game): the dimming drawn over the screen behind a
 * popup; a(context, colour, area, ...) dims one area. Nothing is drawn: it counts the dims.
 */
using Microsoft.Xna.Framework;

public class d0p
{
    private int dims;

    public void a(cp9 context, Color color, Rectangle area, bool fade, bool over)
    {
        dims++;
    }
}
